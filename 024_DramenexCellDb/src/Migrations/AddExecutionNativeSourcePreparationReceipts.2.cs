using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261010130100_AddExecutionNativeSourcePreparationReceipts")]
public partial class AddExecutionNativeSourcePreparationReceipts : Migration
{
}
