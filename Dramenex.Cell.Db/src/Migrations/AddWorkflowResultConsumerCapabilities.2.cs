#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    public partial class AddWorkflowResultConsumerCapabilities : Migration
    {
    }
}
