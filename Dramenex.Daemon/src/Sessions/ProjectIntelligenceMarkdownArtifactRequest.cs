/*
 * Carries a Markdown artifact's relative path, digest, byte length and capture time.
 */
namespace Dramenex.Daemon.Sessions;

internal sealed record ProjectIntelligenceMarkdownArtifactRequest(
    string RelativePath,
    string ContentDigest,
    long ByteLength,
    DateTimeOffset CapturedAtUtc);
