namespace Dramenex.LiteRt.Native;

/// <summary>
/// Represents native litert backend options.
/// </summary>
public sealed record NativeLiteRtOptions
{
    /// <summary>
    /// Gets the native library path.
    /// </summary>
    public string? LibraryPath { get; init; }
}
