#nullable disable

namespace Dramenex.Cell.Db.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public sealed partial class AddIntegrationAuthMethodProvenance : Migration
{
}
