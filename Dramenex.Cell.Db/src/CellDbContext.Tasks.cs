using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext
{
    /// <summary>
    /// Set&lt;CellTask&gt;() is looked up on each access rather than held in a field.
    /// </summary>
    public DbSet<CellTask> Tasks => Set<CellTask>();
}
