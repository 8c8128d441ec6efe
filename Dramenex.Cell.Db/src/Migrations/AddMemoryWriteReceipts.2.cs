using Microsoft.EntityFrameworkCore.Infrastructure;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

/// <inheritdoc />
public partial class AddMemoryWriteReceipts : Migration
{
}
