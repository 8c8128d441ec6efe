using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Dramenex.Cell.Db;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Dramenex.Cell.Db.CellDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260919182714_AddWorkflowVNextHumanTasks")]
    public partial class AddWorkflowVNextHumanTasks : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
