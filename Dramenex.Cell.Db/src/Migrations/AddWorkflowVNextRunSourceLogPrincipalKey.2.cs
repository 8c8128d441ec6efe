using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Dramenex.Cell.Db;

#nullable disable

namespace Dramenex.Cell.Db.Migrations
{
    public partial class AddWorkflowVNextRunSourceLogPrincipalKey : Migration
    {
    }
}
