using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261002169000_AddWorkflowVNextDraftExecutionSources")]
    public partial class AddWorkflowVNextDraftExecutionSources : Migration
    {
    }
}
