using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Dramenex.Cell.Db;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddProductInstallAttestationEvidence : Migration
{
}
