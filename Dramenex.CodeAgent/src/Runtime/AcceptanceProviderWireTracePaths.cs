namespace Dramenex.CodeAgent.Runtime;

internal sealed partial class AcceptanceProviderWireTraceObserver
{
    /// <summary>
    /// Accepts a fully qualified trace path named <see cref="TraceFileName"/> strictly inside a
    /// fully qualified output root, and returns it normalized.
    /// </summary>
    private static bool TryCanonicalizePath(string? outputRoot, string? tracePath, out string canonicalPath)
    {
        canonicalPath = string.Empty;
        if (string.IsNullOrWhiteSpace(outputRoot) || string.IsNullOrWhiteSpace(tracePath) ||
            !Path.IsPathFullyQualified(outputRoot) || !Path.IsPathFullyQualified(tracePath))
        {
            return false;
        }

        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputRoot));
        var path = Path.GetFullPath(tracePath);
        if (!string.Equals(Path.GetFileName(path), TraceFileName, comparison) ||
            !path.StartsWith(root + Path.DirectorySeparatorChar, comparison))
        {
            return false;
        }

        canonicalPath = path;
        return true;
    }
}
