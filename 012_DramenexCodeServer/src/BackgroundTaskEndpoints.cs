namespace Dramenex.Code.Server;

/// <summary>
/// The background-task routes of the cell. The tasks themselves are written and read through
/// BackgroundTaskStore by the routes that start them (extensions, execution environments).
/// </summary>
internal static class BackgroundTaskEndpoints
{
    // No route of its own: no client of this program calls a background-task route on the cell.
    public static void MapRoutes(WebApplication app) => ArgumentNullException.ThrowIfNull(app);
}
