/*
 * Measures how many milliseconds of session intervals fall inside a time window, and defines the
 * interval and lifecycle-point records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dramenex.Analytics.Db;

public sealed partial class AnalyticsRollupReader
{
    /// <summary>
    /// Clips each interval to the window and sums the clipped lengths: 100–500 within 200–300 gives
    /// 100, while disjoint intervals add 0.
    /// </summary>
    private static long IntersectedUnionDurationMs(IEnumerable<SessionInterval> union, long fromUnixMs, long toUnixMs)
        => union.Sum(interval => Math.Max(0, Math.Min(interval.EndUnixMs, toUnixMs) - Math.Max(interval.StartUnixMs, fromUnixMs)));

    private readonly record struct SessionInterval(long StartUnixMs, long EndUnixMs);

    private sealed record SessionLifecyclePoint(string SessionId, string Kind, long AtUnixMs);
}
