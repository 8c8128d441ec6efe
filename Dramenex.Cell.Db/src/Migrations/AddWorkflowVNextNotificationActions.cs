using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260919185854_AddWorkflowVNextNotificationActions")]
    public partial class AddWorkflowVNextNotificationActions : Migration
    {
    }
}
