/*
 * Picks one session to import by tool and source id; every other field is optional and defaults to
 * null or zero.
 */
namespace Dramenex.Daemon.Import;

public sealed record ImportSelection(
    ImportSourceTool Tool,
    string SourceId,
    string? Title = null,
    string? Cwd = null,
    int MessageCount = 0,
    long ApproxBytes = 0,
    string? ProjectGroupId = null);
