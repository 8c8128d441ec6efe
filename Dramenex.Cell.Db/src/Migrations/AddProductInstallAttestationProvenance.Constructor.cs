/*
 * Declares the migration class's public parameterless constructor, which does no work of its own.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Dramenex.Cell.Db.Migrations;

public partial class AddProductInstallAttestationProvenance : Migration
{
    /// <summary>
    /// Empty body, so construction adds nothing beyond the Migration base constructor.
    /// </summary>
    public AddProductInstallAttestationProvenance()
    {
    }
}
