using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

public sealed partial class AddWorkflowVNextAgentEventSubscriptions : Migration;
