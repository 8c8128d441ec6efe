/*
 * Holds two shutdown wait times, graceful then forced, and Default sets each to five seconds.
 */
using System;

namespace Dramenex.Code.Server;

internal sealed record CorePgliteShutdownTimeouts(
    TimeSpan Graceful,
    TimeSpan Forced)
{
    public static CorePgliteShutdownTimeouts Default { get; } = new(
        Graceful: TimeSpan.FromSeconds(5),
        Forced: TimeSpan.FromSeconds(5));
}
