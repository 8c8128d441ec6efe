using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261002169000_AddWorkflowVNextDraftExecutionSources")]
    public partial class AddWorkflowVNextDraftExecutionSources : Migration
    {
    }
}
