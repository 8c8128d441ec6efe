/*
 * Immutable records that carry what a browser tab returns: a still screenshot, a frame with a
 * revision and capture time, and a text snapshot with the tab list and how the text was obtained.
 */
namespace Dramenex.Daemon.Browser;

public sealed record BrowserScreenshot(
    string TabId,
    string MediaType,
    byte[] Bytes,
    int Width,
    int Height,
    string? ArtifactPath = null);

public sealed record BrowserFrame(
    string TabId,
    string MediaType,
    byte[] Bytes,
    int Width,
    int Height,
    long Revision,
    DateTimeOffset CapturedAt)
{
    /// <summary>
    /// These two are kept out of the positional constructor, so they are set through an object
    /// initializer or a with-expression.
    /// </summary>
    public string? BrowserSessionId { get; init; }

    public string? MachineId { get; init; }
}

public sealed record BrowserSnapshot(
    string TabId,
    string Url,
    string? Title,
    string Text,
    IReadOnlyList<BrowserTabInfo> Tabs,
    string Mode = "auto",
    string Source = "body-text",
    bool Truncated = false,
    bool VisualRecommended = false,
    string? VisualReason = null,
    string? FallbackReason = null);
