namespace Dramenex.Code.Server;

internal static class ExtensionEventExports
{
    public const string Handler = "handler";
    public const string EventCompatHandler = "dramenex:extension-event-compat/handler";

    /// <summary>
    /// The comparison ignores case. A null identity is unsupported.
    /// </summary>
    public static bool IsSupported(string? exportIdentity) =>
        string.Equals(exportIdentity, Handler, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(exportIdentity, EventCompatHandler, StringComparison.OrdinalIgnoreCase);
}
