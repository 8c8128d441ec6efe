#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations;

public partial class ExtendCommandExecutionTimeoutLimit : Migration { }
