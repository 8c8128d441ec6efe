using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CellDbContext))]
    [Migration("20260927204753_AddWorkflowVNextWaitRecords")]
    public partial class AddWorkflowVNextWaitRecords : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
