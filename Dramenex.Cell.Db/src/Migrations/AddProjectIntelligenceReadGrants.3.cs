using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddProjectIntelligenceReadGrants : Migration
{
}
