using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db.Migrations;

public partial class Wn14WorkflowExtensionEventConsent : Migration
{
}
