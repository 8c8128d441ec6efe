using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations {
[DbContext(typeof(CellDbContext))]
[Migration("20260912145232_AddInstalledApplications")]
public partial class AddInstalledApplications : Migration {
    /// <summary>
    /// EF Core creates migrations by reflection, so this must stay public and parameterless.
    /// </summary>
    public AddInstalledApplications() { }
}
}
