using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>
/// The Up its Down implies: the revision and idempotency receipt tables, as the model holds them less what later migrations add.
/// </summary>
public partial class AddProjectIntelligenceRevisionStorage
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "project_intelligence_idempotency_receipts",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RequestDigest = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                ResultJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: true),
                Status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                UpdatedAt = table.Column<long>(type: "BIGINT", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_project_intelligence_idempotency_receipts", x => x.Id);
                // Ids start with "piop_".
                table.CheckConstraint("CK_project_intelligence_idempotency_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 5) = 'piop_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"IdempotencyKey\") BETWEEN 1 AND 200");
                // ResultJson, when present, is 2 to 65536 characters. 2 is the shortest JSON
                // object or array, "{}" or "[]". A null ResultJson passes.
                table.CheckConstraint("CK_project_intelligence_idempotency_receipt", "length(\"RequestDigest\") BETWEEN 1 AND 128 AND length(\"Status\") BETWEEN 1 AND 40 AND (\"ResultJson\" IS NULL OR length(\"ResultJson\") BETWEEN 2 AND 65536) AND \"CreatedAt\" >= 0 AND \"UpdatedAt\" >= \"CreatedAt\"");
                // This key targets the composite (AccountId, Id) of projects, so a receipt can
                // only reference a project of its own account. Deleting the project deletes its
                // receipts.
                table.ForeignKey(
                    name: "FK_pi_idempotency_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateTable(
            name: "project_intelligence_revisions",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProjectId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                CreatedAt = table.Column<long>(type: "BIGINT", nullable: false),
                CreatedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                IsCurrent = table.Column<int>(type: "INTEGER", nullable: false),
                PayloadJson = table.Column<string>(type: "TEXT", maxLength: 65536, nullable: false),
                PredecessorRevision = table.Column<long>(type: "BIGINT", nullable: true),
                RecordId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RecordKind = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                Revision = table.Column<long>(type: "BIGINT", nullable: false),
                ScopeJson = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_project_intelligence_revisions", x => x.Id);
                // Ids start with "pirev_" and are at least as long as that prefix (6).
                table.CheckConstraint("CK_project_intelligence_revisions_identity", "length(\"Id\") BETWEEN 6 AND 200 AND substr(\"Id\", 1, 6) = 'pirev_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"ProjectId\") BETWEEN 1 AND 200 AND length(\"RecordKind\") BETWEEN 1 AND 80 AND length(\"RecordId\") BETWEEN 1 AND 200");
                table.CheckConstraint("CK_project_intelligence_revisions_payload", "length(\"ScopeJson\") BETWEEN 2 AND 8000 AND length(\"PayloadJson\") BETWEEN 2 AND 65536 AND length(\"CreatedBy\") BETWEEN 1 AND 200 AND (\"IdempotencyKey\" IS NULL OR length(\"IdempotencyKey\") BETWEEN 1 AND 200) AND \"CreatedAt\" >= 0");
                // Each record's revisions form an unbroken chain. Revision 1 has no predecessor,
                // and revision n > 1 must name n − 1; for example, revision 3 names 2. A row that
                // skips a number is rejected.
                table.CheckConstraint("CK_project_intelligence_revisions_revision", "\"Revision\" >= 1 AND ((\"Revision\" = 1 AND \"PredecessorRevision\" IS NULL) OR (\"Revision\" > 1 AND \"PredecessorRevision\" = \"Revision\" - 1))");
                table.ForeignKey(
                    name: "FK_pi_revisions_project",
                    columns: x => new { x.AccountId, x.ProjectId },
                    principalTable: "projects",
                    principalColumns: new[] { "AccountId", "Id" },
                    onDelete: ReferentialAction.Cascade);
            });

        migrationBuilder.CreateIndex(
            name: "IX_pi_idempotency_project_created",
            table: "project_intelligence_idempotency_receipts",
            columns: new[] { "AccountId", "ProjectId", "CreatedAt" });

        // An idempotency key may occur once per project, so a repeated key within a project fails
        // on insert.
        migrationBuilder.CreateIndex(
            name: "UX_pi_idempotency_project_key",
            table: "project_intelligence_idempotency_receipts",
            columns: new[] { "AccountId", "ProjectId", "IdempotencyKey" },
            unique: true);

        // Serves listing a project's revisions by creation time.
        migrationBuilder.CreateIndex(
            name: "IX_pi_revisions_project_created",
            table: "project_intelligence_revisions",
            columns: new[] { "AccountId", "ProjectId", "CreatedAt" });

        // The filter on IsCurrent = 1 allows at most one current revision per record. Marking a
        // new revision current while the old one still has IsCurrent = 1 fails.
        migrationBuilder.CreateIndex(
            name: "UX_pi_revisions_current",
            table: "project_intelligence_revisions",
            columns: new[] { "AccountId", "ProjectId", "RecordKind", "RecordId" },
            unique: true,
            filter: "\"IsCurrent\" = 1");

        // Each revision number appears once per record, whatever its IsCurrent value.
        migrationBuilder.CreateIndex(
            name: "UX_pi_revisions_identity_revision",
            table: "project_intelligence_revisions",
            columns: new[] { "AccountId", "ProjectId", "RecordKind", "RecordId", "Revision" },
            unique: true);
    }
}
