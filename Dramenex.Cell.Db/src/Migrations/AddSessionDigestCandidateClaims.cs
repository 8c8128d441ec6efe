using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260928120000_AddSessionDigestCandidateClaims")]
public partial class AddSessionDigestCandidateClaims : Migration
{
}
