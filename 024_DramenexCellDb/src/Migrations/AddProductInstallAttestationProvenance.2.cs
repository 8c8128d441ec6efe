using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

[DbContext(typeof(CellDbContext))]
[Migration("20261009035425_AddProductInstallAttestationProvenance")]
public partial class AddProductInstallAttestationProvenance : Migration
{
    /// <summary>
    /// EF Core creates migrations by reflection, so this parameterless constructor must stay
    /// public.
    /// </summary>
    public AddProductInstallAttestationProvenance()
    {
    }
}
