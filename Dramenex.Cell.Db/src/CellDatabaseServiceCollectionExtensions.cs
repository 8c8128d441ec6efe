using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Cell.Db;

public static class CellDatabaseServiceCollectionExtensions
{
    /// <summary>
    /// Registers the options, a pooled-free context factory configured from them and the snapshot
    /// store. The schema is not touched here: CellDatabaseBootstrap.Ensure runs before.
    /// </summary>
    public static IServiceCollection AddDramenexCellDatabase(this IServiceCollection services, CellDatabaseOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        services.AddSingleton(options);
        services.AddDbContextFactory<CellDbContext>(builder => CellDbContextFactory.Configure(builder, options));
        services.AddSingleton<CellSnapshotStore>();
        return services;
    }
}
