/*
 * Maps broker operation names to permission ids, letting several related operations share one id
 * while most map to an id equal to their own name.
 */
namespace Dramenex.Extensions.Broker;

internal static class PermissionIds
{
    /// <summary>
    /// Matching is exact and case-sensitive: "http.fetch" yields "http.client", all four state.*
    /// operations yield "storage.extension", while "HTTP.FETCH" or any unlisted name yields null.
    /// </summary>
    public static string? ForOperation(string operation) =>
        operation switch
        {
            "http.fetch" or "http.client" => "http.client",
            "secret.use" => "secret.use",
            "secret.reveal" => "secret.reveal",
            "log.emit" => "log.emit",
            "state.list" or "state.get" or "state.set" or "state.delete" => "storage.extension",
            "fs.workspace.search" or "fs.workspace.read" => "workspace.read",
            "clock.read" => "clock.read",
            "random.read" => "random.read",
            "events.publish" => "events.publish",
            "fs.handle" => "fs.handle",
            "fs.watch" => "fs.watch",
            "fs.unwatch" => "fs.unwatch",
            "tool.invoke" => "tool.invoke",
            "mcp.call" => "mcp.call",
            "data.query" => "data.query",
            "service.activate" => "service.activate",
            "target.operate" => "target.operate",
            _ => null
        };
}
