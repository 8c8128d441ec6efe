using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261007200500_AddWorkflowVNextTriggerFilter")]
public sealed partial class AddWorkflowVNextTriggerFilter : Migration;
