using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddWorkflowVNextNodeOutputs : Migration
{
}
