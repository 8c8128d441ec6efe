using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261007153000_AddWorkflowVNextAgentEventSubscriptions")]
public sealed partial class AddWorkflowVNextAgentEventSubscriptions : Migration
{
}
