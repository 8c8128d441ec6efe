/*
 * Declares an empty public parameterless constructor for the AddInstalledApplications migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Dramenex.Cell.Db.Migrations {
public partial class AddInstalledApplications : Migration {
    /// <summary>
    /// The empty body adds no setup beyond the implicit base Migration constructor call.
    /// </summary>
    public AddInstalledApplications() { }
}
}
