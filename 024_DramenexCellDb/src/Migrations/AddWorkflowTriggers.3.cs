#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))][Migration("20260903150000_AddWorkflowTriggers")]
public partial class AddWorkflowTriggers : Migration
{
}
