using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261002163000_AddWorkflowVNextNodeOutputs")]
public partial class AddWorkflowVNextNodeOutputs : Migration
{
}
