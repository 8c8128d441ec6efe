namespace Dramenex.Daemon.Resume;

/// <summary>
/// Decrypted metadata payload on a server session that may resume directly on this machine.
/// Path (the working directory, written as the metadata's "directory") is required.
/// </summary>
public sealed record ResumableMetadata(
    [property: System.Text.Json.Serialization.JsonPropertyName("directory")] string Path,
    string? Flavor = null,
    string? ClaudeSessionId = null,
    string? CodexThreadId = null,
    ResumableCodeConfigMetadata? CodeConfig = null);

/// <summary>
/// Decrypted resume-relevant metadata carried by native code sessions.
/// </summary>
public sealed record ResumableCodeConfigMetadata(
    string? RuntimeMode = null,
    string? Cwd = null);
