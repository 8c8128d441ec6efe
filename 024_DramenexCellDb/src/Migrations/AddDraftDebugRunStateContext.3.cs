using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
        [DbContext(typeof(CellDbContext))]
        [Migration("20261008160000_AddDraftDebugRunStateContext")]
    public partial class AddDraftDebugRunStateContext : Migration
    {
    }
}
