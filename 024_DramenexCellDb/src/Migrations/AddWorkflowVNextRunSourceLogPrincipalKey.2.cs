using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Dramenex.Cell.Db;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    [DbContext(typeof(CellDbContext))]
    [Migration("20261005231623_AddWorkflowVNextRunSourceLogPrincipalKey")]
    public partial class AddWorkflowVNextRunSourceLogPrincipalKey : Migration
    {
    }
}
