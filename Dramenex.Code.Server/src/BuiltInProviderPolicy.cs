namespace Dramenex.Code.Server;

/// <summary>
/// Tells providers and extensions that ship with the host apart from installed ones, by the origin
/// or source name they record ("built-in", as the built-in descriptors set it, or "builtin").
/// </summary>
internal static class BuiltInProviderPolicy
{
    public static bool IsBuiltInSource(string? source) =>
        string.Equals(source, "built-in", StringComparison.OrdinalIgnoreCase)
        || string.Equals(source, "builtin", StringComparison.OrdinalIgnoreCase);
}
