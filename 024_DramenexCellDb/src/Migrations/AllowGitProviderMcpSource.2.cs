using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261010140000_AllowGitProviderMcpSource")]
public sealed partial class AllowGitProviderMcpSource : Migration
{
    /// <summary>
    /// EF Core creates migrations through this public parameterless constructor.
    /// </summary>
    public AllowGitProviderMcpSource()
    {
    }
}
