/*
 * Immutable session from one source tool, with an optional cwd and title, a millisecond creation
 * time and its messages.
 */
namespace Dramenex.Daemon.Import;

public sealed record NormalizedSession(
    ImportSourceTool Tool,
    string SourceId,
    string? Cwd,
    string? Title,
    long CreatedAtMs,
    IReadOnlyList<NormalizedMessage> Messages);
