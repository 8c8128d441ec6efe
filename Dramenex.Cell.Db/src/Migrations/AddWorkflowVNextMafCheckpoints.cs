/*
 * Registers an Entity Framework Core migration against CellDbContext, which EF discovers through
 * these attributes and orders by the timestamp prefix of its migration id.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <summary>EF migration <c>AddWorkflowVNextMafCheckpoints</c>.</summary>
[DbContext(typeof(CellDbContext))]
[Migration("20260928170000_AddWorkflowVNextMafCheckpoints")]
public partial class AddWorkflowVNextMafCheckpoints : Migration
{
    /// <summary>
    /// EF Core needs a public parameterless constructor to create the migration when it applies or
    /// lists migrations.
    /// </summary>
    public AddWorkflowVNextMafCheckpoints()
    {
    }
}
