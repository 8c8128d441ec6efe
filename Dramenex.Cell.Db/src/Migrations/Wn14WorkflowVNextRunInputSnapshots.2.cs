#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    public partial class Wn14WorkflowVNextRunInputSnapshots : Migration
    {
    }
}
