#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CellDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260921191023_AddUserMcpCustomAdoption")]
    public partial class AddUserMcpCustomAdoption : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
