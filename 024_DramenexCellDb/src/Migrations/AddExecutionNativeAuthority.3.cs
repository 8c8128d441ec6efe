using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261010074454_AddExecutionNativeAuthority")]
    public partial class AddExecutionNativeAuthority : Migration
    {
    }
}
