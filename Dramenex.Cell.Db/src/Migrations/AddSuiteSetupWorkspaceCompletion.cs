using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
[DbContext(typeof(CellDbContext))]
[Migration("20261009030000_AddSuiteSetupWorkspaceCompletion")]
public partial class AddSuiteSetupWorkspaceCompletion : Migration
{
}
