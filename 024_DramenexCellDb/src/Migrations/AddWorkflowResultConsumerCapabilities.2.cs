#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CellDbContext))]
    [Migration("20261010130200_AddWorkflowResultConsumerCapabilities")]
    public partial class AddWorkflowResultConsumerCapabilities : Migration
    {
    }
}
