using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261005233900_RestoreWorkflowVNextLogImmutability")]
public sealed partial class RestoreWorkflowVNextLogImmutability : Migration;
