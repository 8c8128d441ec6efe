/*
 * Adds the workflow_creator_activations table, with its columns, key, checks and indexes, when the
 * migration is applied. Each row ties an account, profile revision, package digest and host
 * instance to a workflow principal and incarnation, carrying a lifecycle State plus creation,
 * expiry, completion and failure times.
 */
#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260923175105_AddWorkflowCreatorActivations")]
public partial class AddWorkflowCreatorActivations : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Times are stored as INTEGER longs. CompletedAt, FailedAt, HostAttestationHash and
        // OperationAuthorityIngressId are the only nullable columns, so every other value must be
        // present at insert.
        migrationBuilder.CreateTable(
            name: "workflow_creator_activations",
            columns: table => new
            {
                Id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                AccountId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                ProfileRevisionId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                PackageDigest = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RuntimeDocumentSetHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                HostInstanceId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                HostNonce = table.Column<long>(type: "INTEGER", nullable: false),
                WorkflowPrincipalId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                WorkflowIncarnationId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                WorkflowCredentialRevocationProof = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                NonceHash = table.Column<string>(type: "TEXT", maxLength: 44, nullable: false),
                HostAttestationHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                OperationAuthorityIngressId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                State = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ExpiresAt = table.Column<long>(type: "INTEGER", nullable: false),
                CreatedAt = table.Column<long>(type: "INTEGER", nullable: false),
                CompletedAt = table.Column<long>(type: "INTEGER", nullable: true),
                FailedAt = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table =>
            {
                // Id alone is the key, so a second row with an existing Id is rejected.
                table.PrimaryKey("PK_workflow_creator_activations", x => x.Id);
                // The comparison is strict, so a row with CreatedAt 100 and ExpiresAt 100 is
                // rejected.
                table.CheckConstraint("CK_workflow_creator_activations_expiry", "\"ExpiresAt\" > \"CreatedAt\"");
                // substr is 1-based, so the first four characters must be the prefix. With a
                // minimum length of 5, "wfa_" alone (length 4) fails. HostInstanceId must be 20 to
                // 80 characters with prefix "hst_", and NonceHash must be exactly 44 characters,
                // matching its maxLength.
                table.CheckConstraint("CK_workflow_creator_activations_identity", "length(\"Id\") BETWEEN 5 AND 200 AND substr(\"Id\", 1, 4) = 'wfa_' AND length(\"AccountId\") BETWEEN 5 AND 200 AND length(\"HostInstanceId\") BETWEEN 20 AND 80 AND substr(\"HostInstanceId\", 1, 4) = 'hst_' AND length(\"NonceHash\") = 44");
            });

        // Being unique, this index makes a second row with the same NonceHash fail on insert, so
        // each nonce hash can appear only once.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_creator_activations_NonceHash",
            table: "workflow_creator_activations",
            column: "NonceHash",
            unique: true);

        // Column order matters: AccountId leads, so lookups by account, then principal, then State
        // can use the index.
        migrationBuilder.CreateIndex(
            name: "IX_workflow_creator_activations_Principal_State",
            table: "workflow_creator_activations",
            columns: new[] { "AccountId", "WorkflowPrincipalId", "State" });
    }

}
