using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dramenex.Cell.Db;

/// <summary>
/// Lets a ToTable(..., table => table.HasCheckConstraint(...).HasCheckConstraint(...)) chain add
/// each further check constraint to the same entity type.
/// </summary>
internal static class CheckConstraintBuilderExtensions
{
    public static CheckConstraintBuilder HasCheckConstraint(this CheckConstraintBuilder builder, string name, string sql)
    {
        var entityType = builder.Metadata.EntityType;
        var constraint = entityType.FindCheckConstraint(name) ?? entityType.AddCheckConstraint(name, sql);
        return new CheckConstraintBuilder(constraint);
    }
}
