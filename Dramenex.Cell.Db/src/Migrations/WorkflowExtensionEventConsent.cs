/*
 * Extends the workflow_triggers table with nine nullable columns that record consent, the deployed
 * revision and the publisher's contract, and removes them again on rollback. Up adds each column
 * with AddColumn, and Down drops the same nine with DropColumn, so running Down after Up restores
 * the table's earlier shape. Because every column allows NULL, existing rows simply get NULL and
 * no default value is needed.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <summary>
    /// Aggiunge a <c>workflow_triggers</c> le colonne, tutte nullable, del consenso
    /// (applicazione, istante e principal che ha dato il consenso), della revisione deployata
    /// e del contratto del publisher (tipo di evento, package, versione di schema e scope).
    /// </summary>
    [DbContext(typeof(CellDbContext))]
    [Migration("20260923175729_Wn14WorkflowExtensionEventConsent")]
    [SuppressMessage("Style", "IDE0161:Convert to file-scoped namespace",
        Justification = "Il modulo Migration di Entity Framework c'e' bisogno di la.")]
    public partial class WorkflowExtensionEventConsent : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Identifier-like text columns here share a maxLength of 200, which becomes part of
            // the column definition Entity Framework generates.
            migrationBuilder.AddColumn<string>(
                name: "ConsentApplicationId",
                table: "workflow_triggers",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // ConsentedAt is a 64-bit long stored in an INTEGER column, so the instant is kept as
            // a number rather than a date type; readers must convert it with the same unit used
            // when writing.
            migrationBuilder.AddColumn<long>(
                name: "ConsentedAt",
                table: "workflow_triggers",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ConsentedByPrincipalId",
                table: "workflow_triggers",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // DeployedRevision is a 32-bit int, and NULL marks a trigger with no recorded
            // revision, distinct from revision 0.
            migrationBuilder.AddColumn<int>(
                name: "DeployedRevision",
                table: "workflow_triggers",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PublisherEventType",
                table: "workflow_triggers",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // The package digest is capped at 80 characters, tighter than the 200 used for
            // identifiers.
            migrationBuilder.AddColumn<string>(
                name: "PublisherPackageDigest",
                table: "workflow_triggers",
                type: "TEXT",
                maxLength: 80,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PublisherPackageId",
                table: "workflow_triggers",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "PublisherSchemaVersion",
                table: "workflow_triggers",
                type: "INTEGER",
                nullable: true);

            // Scope has the smallest limit in this migration, 40 characters.
            migrationBuilder.AddColumn<string>(
                name: "PublisherScope",
                table: "workflow_triggers",
                type: "TEXT",
                maxLength: 40,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its data, so rolling back loses any consent or publisher
            // details already stored; this migration creates no index or key on these columns, so
            // no dependency forces a drop order.
            migrationBuilder.DropColumn(name: "ConsentApplicationId", table: "workflow_triggers");

            migrationBuilder.DropColumn(name: "ConsentedAt", table: "workflow_triggers");

            migrationBuilder.DropColumn(name: "ConsentedByPrincipalId", table: "workflow_triggers");

            migrationBuilder.DropColumn(name: "DeployedRevision", table: "workflow_triggers");

            migrationBuilder.DropColumn(name: "PublisherEventType", table: "workflow_triggers");

            migrationBuilder.DropColumn(name: "PublisherPackageDigest", table: "workflow_triggers");

            migrationBuilder.DropColumn(name: "PublisherPackageId", table: "workflow_triggers");

            migrationBuilder.DropColumn(name: "PublisherSchemaVersion", table: "workflow_triggers");

            migrationBuilder.DropColumn(name: "PublisherScope", table: "workflow_triggers");
        }
    }
}
