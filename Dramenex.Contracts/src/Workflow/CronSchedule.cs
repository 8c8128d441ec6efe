/*
 * Finds cron fire times by stepping forward one local minute at a time in the resolved zone and
 * testing each minute against the parsed field sets. NextUtc does this search. OccurrencesUtc
 * chains it across a UTC window by passing each result back in as the next cursor. ResolveMisfires
 * uses both to choose which missed slots to return after a gap. Parse and Field turn the
 * expression into one set of allowed integers per field, and NextUtc reparses the expression on
 * every call.
 */
using System.Globalization;

namespace Dramenex.Contracts.Workflow;

/// Five-field cron (min hour dom month dow), * * * * * = every minute. Evaluated in an IANA
/// timezone with wall-clock semantics; unknown zones (bad tzdata) fall back to UTC.
public static class CronSchedule
{
    public static TimeZoneInfo ResolveZone(string timezone)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(timezone); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Utc; }
        catch (InvalidTimeZoneException) { return TimeZoneInfo.Utc; }
    }

    /// <summary>
    /// An empty set makes its field fail for every minute, so the whole expression then never
    /// matches.
    /// </summary>
    private readonly record struct CronFields(HashSet<int> Minutes, HashSet<int> Hours, HashSet<int> Days, HashSet<int> Months, HashSet<int> Weekdays);

    public static DateTimeOffset? NextUtc(string cron, string timezone, DateTimeOffset afterUtc)
    {
        var zone = ResolveZone(timezone);
        // Adding a minute before truncating makes the result strictly later than afterUtc:
        // 10:00:30 becomes 10:01:30, then 10:01:00.
        var local = TimeZoneInfo.ConvertTime(afterUtc, zone).AddMinutes(1);
        local = new DateTimeOffset(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0, local.Offset);
        var fields = Parse(cron);
        // 527040 is the number of minutes in 366 days, so the scan covers at least a full year. An
        // expression that can never match, such as day 31 in month 2, returns null.
        for (var i = 0; i < 527040; i++)
        {
            // local keeps its starting offset, so the loop walks wall-clock minutes. Minutes
            // skipped by a forward clock change are rejected before matching, and the zone is
            // applied only when converting back.
            if (IsValidLocal(zone, local.DateTime) && Matches(fields, local))
                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local.DateTime, DateTimeKind.Unspecified), zone);
            local = local.AddMinutes(1);
        }
        return null;
    }

    public static IReadOnlyList<DateTimeOffset> OccurrencesUtc(string cron, string timezone, DateTimeOffset fromUtcInclusive, DateTimeOffset toUtcExclusive)
    {
        var list = new List<DateTimeOffset>();
        // Starting one minute early lets a fire exactly at fromUtcInclusive be found, because
        // NextUtc only returns times from the following minute on. With from at 10:00:30, the
        // cursor 09:59:30 yields 10:00, which the check below drops.
        var cursor = fromUtcInclusive.AddMinutes(-1);
        while (true)
        {
            var next = NextUtc(cron, timezone, cursor);
            if (next is null || next >= toUtcExclusive) break;
            if (next >= fromUtcInclusive) list.Add(next.Value);
            cursor = next.Value;
        }
        return list;
    }

    public static IReadOnlyList<DateTimeOffset> ResolveMisfires(string cron, string timezone, string misfire, DateTimeOffset lastFireUtc, DateTimeOffset nowUtc)
    {
        if (string.Equals(misfire, "skip", StringComparison.Ordinal))
        {
            // Only the slot in the current minute can be returned. With now at 10:05:20 the search
            // begins at 10:05:00, which is kept if it matches, while any later slot is past now
            // and dropped.
            var next = NextUtc(cron, timezone, nowUtc.AddMinutes(-1));
            return next is not null && next <= nowUtc ? new[] { next.Value } : Array.Empty<DateTimeOffset>();
        }
        // The window runs from one minute after the last fire up to and including now, since the
        // extra millisecond makes the exclusive bound cover now. Any mode other than skip and
        // fire_once returns every missed slot.
        var missed = OccurrencesUtc(cron, timezone, lastFireUtc.AddMinutes(1), nowUtc.AddMilliseconds(1));
        if (missed.Count == 0) return Array.Empty<DateTimeOffset>();
        return string.Equals(misfire, "fire_once", StringComparison.Ordinal) ? new[] { missed[^1] } : missed;
    }

    private static CronFields Parse(string cron)
    {
        // Empty entries are removed, so repeated spaces between fields are accepted.
        var parts = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 5) throw new FormatException("Cron must have five fields.");
        // Weekday 0 is Sunday, matching DayOfWeek, and a 7 falls outside the range and is dropped.
        return new(
            Field(parts[0], 0, 59),
            Field(parts[1], 0, 23),
            Field(parts[2], 1, 31),
            Field(parts[3], 1, 12),
            Field(parts[4], 0, 6));
    }

    /// <summary>
    /// All five fields must match, including both day of month and day of week.
    /// </summary>
    private static bool Matches(CronFields fields, DateTimeOffset local) =>
        fields.Minutes.Contains(local.Minute) &&
        fields.Hours.Contains(local.Hour) &&
        fields.Days.Contains(local.Day) &&
        fields.Months.Contains(local.Month) &&
        fields.Weekdays.Contains((int)local.DayOfWeek);

    private static bool IsValidLocal(TimeZoneInfo zone, DateTime localUnspecified)
    {
        // IsInvalidTime flags wall-clock times skipped by a forward clock change. An
        // ArgumentException is also treated as invalid, so the scan simply moves on.
        try { return !zone.IsInvalidTime(DateTime.SpecifyKind(localUnspecified, DateTimeKind.Unspecified)); }
        catch (ArgumentException) { return false; }
    }

    private static HashSet<int> Field(string token, int min, int max)
    {
        var set = new HashSet<int>();
        foreach (var part in token.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var step = 1;
            var body = part;
            var slash = body.Split('/', 2);
            body = slash[0];
            // Only the text before the first slash forms the range, and the text after it is the
            // step.
            if (slash.Length == 2) step = int.Parse(slash[1], CultureInfo.InvariantCulture);
            if (step <= 0) throw new FormatException("Cron step must be positive.");
            int from, to;
            if (body == "*") { from = min; to = max; }
            else if (body.Contains('-', StringComparison.Ordinal))
            {
                var bits = body.Split('-', 2);
                from = int.Parse(bits[0], CultureInfo.InvariantCulture);
                to = int.Parse(bits[1], CultureInfo.InvariantCulture);
            }
            else from = to = int.Parse(body, CultureInfo.InvariantCulture);
            for (var value = from; value <= to; value += step)
            {
                if (value >= min && value <= max) set.Add(value);
            }
        }
        return set;
    }
}
