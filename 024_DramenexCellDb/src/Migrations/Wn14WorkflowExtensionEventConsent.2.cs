using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20260923175729_Wn14WorkflowExtensionEventConsent")]
public partial class Wn14WorkflowExtensionEventConsent : Migration
{
}
