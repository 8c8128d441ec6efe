#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Dramenex.Cell.Db.Migrations;

public partial class AddWorkflowTriggers : Migration
{
}
