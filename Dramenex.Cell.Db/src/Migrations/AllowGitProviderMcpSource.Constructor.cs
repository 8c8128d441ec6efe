/*
 * Gives this sealed EF Core migration class an explicit public parameterless constructor with an
 * empty body.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public sealed partial class AllowGitProviderMcpSource : Migration
{
    /// <summary>
    /// The empty body sets no state beyond what the Migration base constructor does.
    /// </summary>
    public AllowGitProviderMcpSource()
    {
    }
}
