using System.Text.RegularExpressions;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Shape validation for a native service <c>operationId</c>: a lower-cased,
/// dot-segmented identifier (e.g. <c>vector.query</c>) bounded in length.
/// </summary>
public static partial class NativeServiceOperationId
{
    /// <summary>
    /// Upper bound on an operation id.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>
    /// Every segment starts with a lowercase letter. "vector.query2" passes, while "Vector.query",
    /// "2d.query", "vector..query" and "vector." fail.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9]*(\.[a-z][a-z0-9]*)*$")]
    private static partial Regex Shape();

    /// <summary>
    /// Null or whitespace input is rejected before the length check and the regex run.
    /// </summary>
    public static bool IsWellFormed(string operationId) =>
        !string.IsNullOrWhiteSpace(operationId) && operationId.Length <= MaxLength && Shape().IsMatch(operationId);
}
