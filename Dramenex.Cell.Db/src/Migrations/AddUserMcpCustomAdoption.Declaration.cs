#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddUserMcpCustomAdoption : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
