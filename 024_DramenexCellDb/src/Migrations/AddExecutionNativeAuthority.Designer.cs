#pragma warning disable IDE0301, IDE0028, IDE0130, CS1591

namespace Dramenex.Cell.Db.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::Dramenex.Cell.Db.CellDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261010074454_AddExecutionNativeAuthority")]
    partial class AddExecutionNativeAuthority
    {
    }
}
