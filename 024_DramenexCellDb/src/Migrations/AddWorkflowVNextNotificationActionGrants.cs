using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
public partial class AddWorkflowVNextNotificationActionGrants : Migration
{
}
