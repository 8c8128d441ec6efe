#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CellDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261010150000_AddExecutionNativeAtStartCleanup")]
public partial class AddExecutionNativeAtStartCleanup : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
