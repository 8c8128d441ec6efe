namespace Dramenex.LiteRt.Native;

/// <summary>
/// Represents native litert backend failures.
/// </summary>
public sealed class NativeLiteRtException : InvalidOperationException
{
    /// <summary>
    /// Initializes a native litert exception.
    /// </summary>
    /// <param name="message">Error message.</param>
    /// <param name="libraryPath">Optional library path.</param>
    /// <param name="missingExport">Optional missing export name.</param>
    /// <param name="innerException">Optional inner exception.</param>
    public NativeLiteRtException(string message, string? libraryPath = null, string? missingExport = null, Exception? innerException = null)
        : base(message, innerException)
    {
        // Both values are stored as passed, with no validation or trimming; either stays null when
        // the caller omits it, so code reading these properties must handle null.
        LibraryPath = libraryPath;
        MissingExport = missingExport;
    }

    /// <summary>
    /// Gets the library path.
    /// </summary>
    public string? LibraryPath { get; }

    /// <summary>
    /// Gets the missing export name.
    /// </summary>
    public string? MissingExport { get; }
}
