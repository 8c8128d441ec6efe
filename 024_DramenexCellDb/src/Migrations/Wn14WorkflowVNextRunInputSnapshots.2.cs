#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260923212215_Wn14WorkflowVNextRunInputSnapshots")]
    public partial class Wn14WorkflowVNextRunInputSnapshots : Migration
    {
    }
}
