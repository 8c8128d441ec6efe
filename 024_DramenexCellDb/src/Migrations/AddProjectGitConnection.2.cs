using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261010130000_AddProjectGitConnection")]
public sealed partial class AddProjectGitConnection : Migration
{
}
