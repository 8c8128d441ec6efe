/*
 * Holds the limits and name checks for native artifact exchange, together with a record describing
 * one expected output. The path and ID checks delegate to ExecutionResultManifestPolicy and report
 * failure as false instead of throwing.
 */
namespace Dramenex.Contracts.Execution;

/// <summary>Versioned public model for target-native CLC intermediates/results.</summary>
public static class ExecutionNativeArtifactProtocol
{
    public const string ContractVersion = "dramenex.native-artifact.v1";
    public const int MaximumReceiptIds = 256;
    public const int MaximumRelativePathLength = 1024;
    /// <summary>
    /// Every four base64 characters decode to at most three bytes, which caps decoded content at
    /// 33,554,433 bytes.
    /// </summary>
    public const int MaximumContentBase64Length = 44_739_244;
    /// <summary>
    /// 134,217,728 is 128 × 1,048,576.
    /// </summary>
    public const long MaximumCollectionBytes = 134_217_728L;

    public static bool IsValidRelativePath(string path)
    {
        // Blank or overlong paths are rejected before delegating; only ArgumentException and its
        // subclasses become false, while other exceptions propagate.
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaximumRelativePathLength) return false;
        try
        {
            ExecutionResultManifestPolicy.ValidateRelativePath(path);
            return true;
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// A null or empty value fails the pattern test, so the token check never sees it.
    /// </summary>
    public static bool IsSafeId(string value, int maximumLength = 200) =>
        value is { Length: > 0 } && value.Length <= maximumLength &&
        ExecutionResultManifestPolicy.IsSafeToken(value);
}

/// <summary>Request-local output declaration supplied with the immutable recipe snapshot.</summary>
public sealed record ExecutionNativeArtifactOutputDeclaration
{
    public required string RelativePath { get; init; }
    public required string Kind { get; init; }
    public required string MediaType { get; init; }
    public string? RawReportFormat { get; init; }
}
