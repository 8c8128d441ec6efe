/*
 * Schedule trigger definitions arrive as JSON, either flat or with a nested schedule object that
 * is merged onto its parent, and are checked, evaluated and reconciled here. ValidateSchedule
 * collects diagnostics without throwing. Normalize then turns the input into a NormalizedSchedule
 * record, and every later step reads that record. ScanNextCivil hands off to cron or calendar
 * scanning: each candidate wall-clock time is converted to UTC milliseconds through TimeZoneInfo
 * and filtered by the start/end window, exclusions and holidays. PreviewNextFires and
 * CollectMissed step a cursor forward through those results, stamping each fire with a
 * deterministic identity and an FNV-1a jitter offset. The only shared state is static readonly
 * tables and compiled regexes.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// vNext schedule trigger semantics: validation, normalization, next-fire preview, misfire
/// resolution and tzdata reconciliation. The evaluator is pinned to tzdata 2026a; a definition
/// pinned to a different tzdata version is rejected or explicitly reconciled rather than
/// silently reinterpreted.
/// </summary>
public static class WorkflowVNextSchedules
{
    /// <summary>
    /// PreviewNextFires and ResolveMisfires compare the normalized tzdataVersion against this pin
    /// and throw tzdata_mismatch when they differ; PreviewNextFires can skip that check with
    /// skipTzdataPin.
    /// </summary>
    public const string PinnedTzdataVersion = "2026a";
    /// <summary>
    /// LooksLikeSecret treats any value containing this marker, as an ordinal substring, as a
    /// secret before applying the general plaintext check.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2502canaryNEVER";
    public const string IdPrefix = "wsked_";
    public const string EventType = "dramenex.workflow.vnext.schedule.updated";
    public const string PauseAdmissionAction = "hold-admission";
    /// <summary>
    /// Caps the fires collected for fire-once misfires; ReadCatchUp applies the same limit of 32 to
    /// catch-up maxFires.
    /// </summary>
    public const int MaxCatchUpFires = 32;
    /// <summary>
    /// Seven days, 604,800,000 ms: the default look-back window when no catch-up bounds exist, and
    /// the largest windowMs ReadCatchUp accepts.
    /// </summary>
    public const long MaxCatchUpWindowMs = 7L * 24L * 60L * 60L * 1000L;
    /// <summary>Upper bound for the deterministic per-fire jitter offset.</summary>
    public const int MaxJitterMs = 60_000;
    /// <summary>
    /// PreviewNextFires clamps its count to this value; a count of zero or less becomes a single
    /// fire.
    /// </summary>
    public const int MaxPreviewFires = 32;
    /// <summary>Cron next-fire scan bound: four years of minutes.</summary>
    public const int MaxCronScanMinutes = 2_108_160;
    public const long LeaseTtlMs = 30_000;
    /// <summary>Inclusive timestamp domain: the range representable by <see cref="DateTimeOffset"/>.
    /// Schedule window timestamps are validated against this range.</summary>
    private static readonly long MinUnixTimeMilliseconds = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
    private static readonly long MaxUnixTimeMilliseconds = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    /// <summary>
    /// KindOf accepts only these as an explicit kind; the value "schedule" passes validation and
    /// falls back to inferring the kind from the other properties.
    /// </summary>
    public static readonly IReadOnlyList<string> ScheduleKinds =
        new[] { "cron", "calendar" };
    /// <summary>
    /// NormalizeMisfire maps the underscore spellings fire_once and catch_up onto these hyphenated
    /// values.
    /// </summary>
    public static readonly IReadOnlyList<string> Misfires =
        new[] { "skip", "fire-once", "catch-up" };
    /// <summary>
    /// Compared exactly; Normalize turns any other value, or a missing one, into skip.
    /// </summary>
    public static readonly IReadOnlyList<string> Overlaps =
        new[] { "skip", "allow", "queue" };
    public static readonly IReadOnlyList<string> Statuses =
        new[] { "enabled", "paused", "disabled" };
    /// <summary>
    /// ReadCalendar rejects any recurrence outside this list, and nth-weekday is handled by its
    /// final fall-through branch.
    /// </summary>
    public static readonly IReadOnlyList<string> CalendarRecurrences =
        new[] { "annual", "monthly", "weekly", "nth-weekday" };
    /// <summary>
    /// Only us-federal switches on the holiday lookup in AllowedCivil.
    /// </summary>
    public static readonly IReadOnlyList<string> HolidayCalendars =
        new[] { "none", "us-federal" };
    /// <summary>
    /// Validation and reconciliation both accept only these versions, for the definition and for
    /// the runtime alike.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownTzdataVersions =
        new[] { "2025b", "2026a" };

    /// <summary>
    /// Requires at least one slash, so "America/New_York" passes while single-segment names such as
    /// "Eastern" fail; UTC is therefore special-cased before this pattern is applied.
    /// </summary>
    private static readonly Regex IanaIdentity = new(
        "^[A-Za-z0-9_+-]+(?:/[A-Za-z0-9_+-]+)+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "standard time", "daylight time" or any whitespace; NormalizeTimezoneIdentity
    /// applies it only to names without a slash.
    /// </summary>
    private static readonly Regex WindowsTz = new(
        "standard time|daylight time|\\s",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Checks only the four-two-two digit layout, not whether the month or day exists.
    /// </summary>
    private static readonly Regex IsoDate = new(
        "^(\\d{4})-(\\d{2})-(\\d{2})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys use the same zero-padded YYYY-MM-DD form that AllowedCivil builds, so the lookup is a
    /// plain ordinal match; years outside this set get no holiday filtering.
    /// </summary>
    private static readonly HashSet<string> UsFederalHolidays = new(StringComparer.Ordinal)
    {
        "2026-01-01", "2026-01-19", "2026-02-16", "2026-05-25", "2026-06-19", "2026-07-03",
        "2026-09-07", "2026-10-12", "2026-11-11", "2026-11-26", "2026-12-25",
        "2027-01-01", "2027-01-18", "2027-02-15", "2027-05-31", "2027-06-18", "2027-07-05",
        "2027-09-06", "2027-10-11", "2027-11-11", "2027-11-25", "2027-12-24",
        "2028-01-01", "2028-01-17", "2028-02-21", "2028-05-29", "2028-06-19", "2028-07-04",
        "2028-09-04", "2028-10-09", "2028-11-10", "2028-11-23", "2028-12-25"
    };

    /// <summary>
    /// Canonical form that Normalize produces and that scanning, DefinitionHash and ToJson read
    /// instead of the raw JSON. Missing or invalid values arrive already defaulted, for example
    /// misfire and overlap as skip, holidayCalendar as none and jitter as 0.
    /// </summary>
    internal sealed record NormalizedSchedule(
        string Kind,
        string Timezone,
        string TzdataVersion,
        string? Cron,
        CalendarSpec? Calendar,
        long? StartAt,
        long? EndAt,
        IReadOnlyList<string> Exclusions,
        string HolidayCalendar,
        string Misfire,
        CatchUpBounds? CatchUp,
        int JitterMs,
        string Overlap,
        bool Enabled,
        bool Paused);

    /// <summary>
    /// Only the fields its recurrence needs are set: weekly sets Weekday, monthly sets Day, annual
    /// sets Month and Day, and nth-weekday sets Weekday and Nth. Weekday uses the DayOfWeek
    /// numbering, 0 to 6 from Sunday.
    /// </summary>
    internal sealed record CalendarSpec(
        string Recurrence,
        int? Month,
        int? Day,
        int? Weekday,
        int? Nth,
        int Hour,
        int Minute);

    /// <summary>
    /// ReadCatchUp only builds this with MaxFires in 1..32 and WindowMs in 1..MaxCatchUpWindowMs.
    /// </summary>
    internal sealed record CatchUpBounds(int MaxFires, long WindowMs);

    /// <summary>
    /// A wall-clock minute in the schedule zone, without seconds. Only LocalParts fills Weekday;
    /// AddOneMinute and CalendarDate leave it 0, so MatchesCron recomputes the weekday from the
    /// date.
    /// </summary>
    internal readonly record struct Civil(
        int Year,
        int Month,
        int Day,
        int Hour,
        int Minute,
        int Weekday = 0);

    /// <summary>
    /// Expanded value sets for each cron field. A wildcard is recognised only by set size, 31 days
    /// or 7 weekdays, and weekday 7 has already been folded into 0.
    /// </summary>
    internal sealed record CronFields(
        HashSet<int> Minutes,
        HashSet<int> Hours,
        HashSet<int> Days,
        HashSet<int> Months,
        HashSet<int> Weekdays);

    /// <summary>
    /// Creates an in-memory schedule store seeded with the given records.
    /// </summary>
    public static WorkflowVNextScheduleStore CreateStore(
        IEnumerable<WorkflowVNextScheduleRecord>? records = null)
        => new(records);

    /// <summary>
    /// ReconcileTzdata falls back to this value when no runtime version is supplied.
    /// </summary>
    public static string RuntimeTzdataVersion() => PinnedTzdataVersion;

    /// <summary>
    /// Deterministic per-fire identity. Two runtimes that evaluate the same definition over the
    /// same civil time derive the same identity, so a fire survives restart and replay without
    /// double-starting.
    /// </summary>
    public static string FireIdentity(string instanceId, string scheduleId, long civilAt, string definitionHash)
        => $"{instanceId}:{scheduleId}:{civilAt}:{definitionHash}";

    /// <summary>
    /// Deterministic per-identity offset in [0, <paramref name="maxJitterMs"/>].
    /// </summary>
    public static int JitterOffset(string identity, int maxJitterMs)
    {
        // A non-positive maximum means no jitter, and this also keeps the modulus below from being
        // zero when maxJitterMs is -1.
        if (maxJitterMs <= 0) return 0;
        // Taking the hash modulo max+1 keeps the result inclusive of max; for example, 60,000
        // gives 60,001 possible offsets, from 0 to 60,000.
        return (int)(Fnv1a32(identity) % (uint)(maxJitterMs + 1));
    }

    /// <summary>
    /// Hashing after Normalize means inputs that differ only in misfire spelling, exclusion order
    /// or duplicates, or flat versus nested layout produce the same hash.
    /// </summary>
    public static string DefinitionHash(JsonElement schedule)
        => DefinitionHash(Normalize(schedule));

    /// <summary>
    /// Reports every problem it finds instead of stopping at the first, except that a non-object
    /// input ends the checks at once. It reads properties straight from the given object, so a
    /// nested schedule must be merged beforehand, as ValidateGraph does.
    /// </summary>
    public static void ValidateSchedule(
        JsonElement schedule, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (schedule.ValueKind != JsonValueKind.Object)
        {
            // Every later property read needs an object, so nothing else can be checked.
            diagnostics.Add(Error("invalid_schedule", "Schedule must be an object.", path));
            return;
        }

        // Runs before the field checks, so secret-bearing values are reported even when other
        // diagnostics also fire.
        RejectSecrets(schedule, path, diagnostics);

        var timezone = StringProp(schedule, "timezone");
        if (string.IsNullOrWhiteSpace(timezone))
        {
            diagnostics.Add(Error("missing_timezone",
                "Schedules require an IANA timezone identity.", path + "/timezone"));
        }
        else
        {
            // A null here separates a malformed or alias name from a well-formed name that the
            // host simply does not know.
            var identity = NormalizeTimezoneIdentity(timezone);
            if (identity is null)
            {
                diagnostics.Add(Error("invalid_timezone_identity",
                    "Timezone identity must be UTC or a slash-separated IANA name.",
                    path + "/timezone"));
            }
            else if (!IsKnownTimezone(identity))
            {
                // Lookup goes through the host's TimeZoneInfo data, so the same definition can
                // pass on one machine and fail on another.
                diagnostics.Add(Error("unknown_timezone",
                    $"Unknown IANA timezone '{timezone}'.", path + "/timezone"));
            }
        }

        // Trimmed before lookup, so " 2026a " is accepted; Normalize trims the same way, which
        // keeps hashes equal.
        var tzdata = StringProp(schedule, "tzdataVersion")?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(tzdata))
        {
            diagnostics.Add(Error("missing_tzdata",
                "Schedules require a pinned tzdata version.", path + "/tzdataVersion"));
        }
        else if (!KnownTzdataVersions.Contains(tzdata))
        {
            diagnostics.Add(Error("unknown_tzdata",
                $"Unknown tzdata version '{tzdata}'.", path + "/tzdataVersion"));
        }

        var kind = KindOf(schedule);
        var rawKind = StringProp(schedule, "kind");
        // A non-string kind yields null from StringProp and is not reported here; KindOf then
        // infers the kind.
        if (rawKind is not null && !ScheduleKinds.Contains(rawKind) && rawKind != "schedule")
        {
            diagnostics.Add(Error("unknown_schedule_kind",
                "schedule.kind must be cron or calendar.", path + "/kind"));
        }
        // KindOf uses an explicit cron or calendar kind, otherwise calendar when a calendar object
        // or recurrence string is present, otherwise cron; a schedule with none of these is
        // reported as missing_cron.
        if (kind == "cron")
        {
            var cron = StringProp(schedule, "cron");
            if (string.IsNullOrWhiteSpace(cron))
                diagnostics.Add(Error("missing_cron", "Cron schedules require a five-field cron expression.", path + "/cron"));
            else if (ParseCron(cron) is null)
                diagnostics.Add(Error("invalid_cron", "Cron must be five fields with *, ranges, lists, or steps.", path + "/cron"));
        }
        else
        {
            // Calendar fields may sit in a nested calendar object or directly on the schedule.
            var calendarElement = ObjectProp(schedule, "calendar");
            if (ReadCalendar(calendarElement ?? schedule) is null)
                diagnostics.Add(Error("invalid_calendar", "Calendar schedules require a bounded recurrence.", path + "/calendar"));
        }

        // A null or empty misfire normalizes to skip, so only a present, unrecognised string is
        // reported.
        var misfire = StringProp(schedule, "misfire");
        if (misfire is not null && NormalizeMisfire(misfire) is null)
            diagnostics.Add(Error("unknown_misfire", "misfire must be skip, fire-once, or catch-up.", path + "/misfire"));
        // ReadCatchUp also returns null for out-of-range values, so for example maxFires 40 is
        // reported here as unbounded_catch_up.
        if (NormalizeMisfire(StringProp(schedule, "misfire")) == "catch-up" &&
            ReadCatchUp(schedule) is null)
            diagnostics.Add(Error("unbounded_catch_up", "catch-up misfires require maxFires and windowMs bounds.", path + "/catchUp"));
        // Unlike misfire, overlap has no underscore aliases; it must match a listed value exactly.
        var overlap = StringProp(schedule, "overlap");
        if (overlap is not null && !Overlaps.Contains(overlap))
            diagnostics.Add(Error("unknown_overlap", "overlap must be skip, allow, or queue.", path + "/overlap"));
        var holiday = StringProp(schedule, "holidayCalendar");
        if (holiday is not null && !HolidayCalendars.Contains(holiday))
            diagnostics.Add(Error("unknown_holiday_calendar", "holidayCalendar must be none or us-federal.", path + "/holidayCalendar"));
        // An absent jitterMs is fine and becomes 0, but a non-number such as "5" or a fractional
        // value gives null and is reported.
        if (schedule.TryGetProperty("jitterMs", out _))
        {
            var jitter = Int32Prop(schedule, "jitterMs");
            if (jitter is null || jitter < 0 || jitter > MaxJitterMs)
                diagnostics.Add(Error("invalid_jitter", $"jitterMs must be between 0 and {MaxJitterMs}.", path + "/jitterMs"));
        }
        // Window timestamps must lie inside the DateTimeOffset range so they can be converted
        // back into a civil calendar instant.
        if (schedule.TryGetProperty("startAt", out _) &&
            !TryScheduleTimestamp(schedule, "startAt", out _))
        {
            // Reported when startAt is present but is not an integer, is fractional, or lies
            // outside the DateTimeOffset range.
            diagnostics.Add(Error("invalid_schedule_window",
                "startAt must be a supported Unix-millisecond timestamp.", path + "/startAt"));
        }

        if (schedule.TryGetProperty("endAt", out _) &&
            !TryScheduleTimestamp(schedule, "endAt", out _))
        {
            diagnostics.Add(Error("invalid_schedule_window",
                "endAt must be a supported Unix-millisecond timestamp.", path + "/endAt"));
        }

        // Only compared when both values read as 64-bit integers; equal values pass, giving a
        // window of a single instant.
        if (Int64Prop(schedule, "startAt") is { } startAt &&
            Int64Prop(schedule, "endAt") is { } endAt &&
            endAt < startAt)
        {
            diagnostics.Add(Error("invalid_schedule_window",
                "endAt cannot precede startAt.", path + "/endAt"));
        }

        // A JSON null counts as not an array and is reported as invalid.
        if (schedule.TryGetProperty("exclusions", out var exclusions) &&
            exclusions.ValueKind != JsonValueKind.Undefined)
        {
            // One bad element anywhere flags the whole list once.
            if (exclusions.ValueKind != JsonValueKind.Array ||
                exclusions.EnumerateArray().Any(item =>
                    item.ValueKind != JsonValueKind.String ||
                    !IsoDate.IsMatch(item.GetString() ?? "")))
            {
                diagnostics.Add(Error("invalid_exclusion",
                    "exclusions must be YYYY-MM-DD dates.", path + "/exclusions"));
            }
        }
    }

    /// <summary>Validates a graph whose <c>trigger.kind</c> is <c>schedule</c>.</summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Non-object graphs, missing triggers and non-schedule triggers produce no diagnostics at
        // all.
        if (graph.ValueKind != JsonValueKind.Object) return;
        if (!graph.TryGetProperty("trigger", out var trigger) || trigger.ValueKind != JsonValueKind.Object)
            return;
        if (StringProp(trigger, "kind") != "schedule") return;

        // A nested schedule that is present but not an object stops validation, since merging it
        // would be meaningless.
        if (trigger.TryGetProperty("schedule", out var nested) && nested.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_schedule",
                "Nested schedule configuration must be an object.", path + "/trigger/schedule"));
            return;
        }

        // Merge writes the trigger's properties and then the nested ones, and JsonElement lookups
        // match the last duplicate name, so nested values take precedence. Diagnostic paths still
        // start at /trigger.
        ValidateSchedule(trigger.TryGetProperty("schedule", out nested)
            ? Merge(trigger, nested)
            : trigger, path + "/trigger", diagnostics);
    }

    /// <summary>
    /// Fails for a missing property, a non-integer number, or a value beyond the DateTimeOffset
    /// millisecond range, leaving timestamp as 0.
    /// </summary>
    private static bool TryScheduleTimestamp(JsonElement schedule, string property, out long timestamp)
    {
        timestamp = 0;
        if (Int64Prop(schedule, property) is not { } value ||
            value < MinUnixTimeMilliseconds || value > MaxUnixTimeMilliseconds)
        {
            return false;
        }
        timestamp = value;
        return true;
    }

    /// <summary>
    /// tzdata reconciliation: a definition pinned to a tzdata version the runtime does
    /// not know is rejected; a definition whose version differs from the runtime pin is
    /// explicitly reconciled (re-pinned) rather than silently reinterpreted.
    /// </summary>
    public static WorkflowVNextTzdataReconcile ReconcileTzdata(JsonElement schedule, string? runtimeVersion = null)
    {
        // A blank or whitespace runtime version falls back to the pinned version.
        var runtime = string.IsNullOrWhiteSpace(runtimeVersion) ? RuntimeTzdataVersion() : runtimeVersion;
        // Normalize does not validate, so reconciliation reads whatever values the definition has,
        // with defaults in place of missing ones.
        var normalized = Normalize(schedule);
        // The runtime version is checked first, so an unknown runtime gives unknown_tzdata
        // whatever the definition holds.
        if (!KnownTzdataVersions.Contains(runtime))
            return new WorkflowVNextTzdataReconcile(false, "unknown_tzdata", ToJson(normalized));
        if (string.IsNullOrWhiteSpace(normalized.TzdataVersion))
            return new WorkflowVNextTzdataReconcile(false, "missing_tzdata", ToJson(normalized));
        if (!KnownTzdataVersions.Contains(normalized.TzdataVersion))
            return new WorkflowVNextTzdataReconcile(false, "unknown_tzdata", ToJson(normalized));
        // The definition already matches, so the from and to versions are both the runtime
        // version.
        if (normalized.TzdataVersion == runtime)
            return new WorkflowVNextTzdataReconcile(true, "current", ToJson(normalized), runtime, runtime);

        // The with-expression changes only TzdataVersion; because that value is part of
        // DefinitionHash, fire identities change after re-pinning.
        var repinned = normalized with { TzdataVersion = runtime };
        return new WorkflowVNextTzdataReconcile(
            true, "reconciled", ToJson(repinned), normalized.TzdataVersion, runtime);
    }

    /// <summary>First fire strictly after <paramref name="afterMs"/>; a never-matching spec
    /// returns <c>null</c> after the scan bound.</summary>
    public static WorkflowVNextScheduleFire? NextFireAt(JsonElement schedule, long afterMs)
        => PreviewNextFires(schedule, afterMs, 1).FirstOrDefault();

    public static IReadOnlyList<WorkflowVNextScheduleFire> PreviewNextFires(
        JsonElement schedule,
        long afterMs,
        int count = 1,
        string instanceId = "winst_preview",
        string scheduleId = "schedule",
        bool skipValidate = false,
        bool skipTzdataPin = false)
    {
        // Callers that already validated can skip this step; malformed input then goes straight to
        // Normalize with its defaults.
        if (!skipValidate)
        {
            var diagnostics = new List<WorkflowDiagnostic>();
            ValidateSchedule(schedule, "/schedule", diagnostics);
            // Only the first diagnostic becomes the exception code and message.
            if (diagnostics.Count > 0) throw new WorkflowVNextScheduleException(diagnostics[0].Code, diagnostics[0].Message);
        }
        var normalized = Normalize(schedule);
        if (!skipTzdataPin && normalized.TzdataVersion != RuntimeTzdataVersion())
            throw new WorkflowVNextScheduleException("tzdata_mismatch",
                "Schedule tzdata version does not match the runtime pin.");
        // For example, a count of 0 yields 1 fire and a count of 100 yields 32.
        var max = count > 0 ? Math.Min(count, MaxPreviewFires) : 1;
        // Computed once per call, because every fire in the preview shares the same definition.
        var hash = DefinitionHash(normalized);
        var output = new List<WorkflowVNextScheduleFire>();
        // The cursor moves to the unjittered time, and the next scan is strictly after it, so
        // jitter never shifts the sequence.
        var cursor = afterMs;
        for (var i = 0; i < max; i++)
        {
            var civil = ScanNextCivil(normalized, cursor);
            // A scan that finds nothing within its bound ends the loop early, so fewer than max
            // fires may come back.
            if (civil is null) break;
            var identity = FireIdentity(instanceId, scheduleId, civil.Value, hash);
            var offset = JitterOffset(identity, normalized.JitterMs);
            // The fire carries the scheduled time, the jittered time and the offset; for example,
            // a civil time of 1,000,000 with offset 1,234 runs at 1,001,234.
            output.Add(new WorkflowVNextScheduleFire(
                civil.Value, civil.Value + offset, offset,
                normalized.Timezone, identity, "preview"));
            cursor = civil.Value;
        }
        return output;
    }

    /// <summary>
    /// Always validates and enforces the tzdata pin; there are no skip flags here, unlike
    /// PreviewNextFires.
    /// </summary>
    public static WorkflowVNextScheduleMisfireResult ResolveMisfires(
        JsonElement schedule,
        long? lastFireAt,
        long now,
        string instanceId = "winst_preview",
        string scheduleId = "schedule")
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        ValidateSchedule(schedule, "/schedule", diagnostics);
        if (diagnostics.Count > 0) throw new WorkflowVNextScheduleException(diagnostics[0].Code, diagnostics[0].Message);
        var normalized = Normalize(schedule);
        if (normalized.TzdataVersion != RuntimeTzdataVersion())
            throw new WorkflowVNextScheduleException("tzdata_mismatch",
                "Schedule tzdata version does not match the runtime pin.");
        // Skip never looks back, so lastFireAt is not required and only the next fire after now is
        // reported.
        if (normalized.Misfire == "skip")
        {
            return new WorkflowVNextScheduleMisfireResult(
                true, "skip", Array.Empty<WorkflowVNextScheduleFire>(),
                ScanNextCivil(normalized, now));
        }
        if (lastFireAt is null)
            throw new WorkflowVNextScheduleException("unbounded_catch_up",
                "catch-up and fire-once misfires require lastFireAt.");
        // A now earlier than the last fire reports no missed fires and simply schedules forward
        // from now.
        if (now < lastFireAt.Value)
        {
            return new WorkflowVNextScheduleMisfireResult(
                true, "clock-rewound", Array.Empty<WorkflowVNextScheduleFire>(),
                ScanNextCivil(normalized, now));
        }

        var result = CollectMissed(normalized, lastFireAt.Value, now, instanceId, scheduleId);
        // A failed collection is returned as-is, without a next fire time.
        if (!result.Ok) return result;
        if (normalized.Misfire == "fire-once")
        {
            // Fire-once keeps only the most recent missed fire, [^1], out of everything collected.
            var once = result.Fires.Count == 0
                ? Array.Empty<WorkflowVNextScheduleFire>()
                : new[] { result.Fires[^1] };
            return new WorkflowVNextScheduleMisfireResult(
                true, "fire-once", once, ScanNextCivil(normalized, now));
        }
        return new WorkflowVNextScheduleMisfireResult(
            true, "catch-up", result.Fires, ScanNextCivil(normalized, now));
    }

    private static WorkflowVNextScheduleMisfireResult CollectMissed(
        NormalizedSchedule normalized,
        long lastFireAt,
        long now,
        string instanceId,
        string scheduleId)
    {
        // Without catch-up bounds the window defaults to seven days, which also applies to
        // fire-once.
        var window = normalized.CatchUp?.WindowMs ?? MaxCatchUpWindowMs;
        // Fire-once always uses the 32-fire cap; catch-up without bounds gets 0, which the next
        // check rejects.
        var maxFires = normalized.Misfire == "fire-once" ? MaxCatchUpFires : normalized.CatchUp?.MaxFires ?? 0;
        if (normalized.Misfire == "catch-up" && (normalized.CatchUp is null || maxFires < 1))
            return new WorkflowVNextScheduleMisfireResult(
                false, "unbounded_catch_up", Array.Empty<WorkflowVNextScheduleFire>());
        // For example, a last fire eight days before now with the default window fails as
        // unbounded_catch_up, even for fire-once.
        if (now - lastFireAt > window)
            return new WorkflowVNextScheduleMisfireResult(
                false, "unbounded_catch_up", Array.Empty<WorkflowVNextScheduleFire>());
        var hash = DefinitionHash(normalized);
        var fires = new List<WorkflowVNextScheduleFire>();
        var cursor = lastFireAt;
        // Allows one scan beyond maxFires so that more than maxFires missed fires can be detected.
        // For example, with maxFires 3 and four missed fires, the fourth scan finds a time at or
        // before now while produced is 3, and the whole result is rejected instead of being cut
        // short.
        for (var produced = 0; produced < maxFires + 1; produced++)
        {
            var civil = ScanNextCivil(normalized, cursor);
            if (civil is null) break;
            // Collected fires lie strictly after lastFireAt and at or before now.
            if (civil.Value > now) break;
            if (produced >= maxFires)
            {
                return new WorkflowVNextScheduleMisfireResult(
                    false, "unbounded_catch_up", Array.Empty<WorkflowVNextScheduleFire>());
            }
            var identity = FireIdentity(instanceId, scheduleId, civil.Value, hash);
            var offset = JitterOffset(identity, normalized.JitterMs);
            fires.Add(new WorkflowVNextScheduleFire(
                civil.Value, civil.Value + offset, offset,
                normalized.Timezone, identity, normalized.Misfire));
            cursor = civil.Value;
        }
        return new WorkflowVNextScheduleMisfireResult(true, "ok", fires);
    }

    /// <summary>
    /// Converts a civil time in the given zone to Unix milliseconds. Ambiguous times resolve to
    /// the earliest instant; times inside a DST gap fail with <c>dst_gap</c>.
    /// </summary>
    public static (bool Ok, long UtcMs, bool Ambiguous, string? Error) CivilToUtcMs(
        string timeZone, int year, int month, int day, int hour, int minute)
    {
        // A name that cannot be normalized is passed on unchanged, and TryResolveZone then decides
        // whether it resolves.
        var identity = NormalizeTimezoneIdentity(timeZone) ?? timeZone;
        if (identity == "UTC")
            return (true, new DateTimeOffset(year, month, day, hour, minute, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), false, null);
        if (!TryResolveZone(identity, out var zone) || zone is null)
            return (false, 0, false, "unknown_timezone");
        var local = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Unspecified);
        // Wall-clock minutes skipped when clocks jump forward do not exist and are rejected rather
        // than shifted.
        if (zone.IsInvalidTime(local))
            return (false, 0, false, "dst_gap");
        TimeSpan offset;
        bool ambiguous = zone.IsAmbiguousTime(local);
        if (ambiguous)
        {
            // The candidate that gives the smallest UTC value wins. For local 01:30 with offsets
            // -4h and -5h, -4h gives 05:30Z and -5h gives 06:30Z, so -4h is chosen.
            var offsets = zone.GetAmbiguousTimeOffsets(local);
            offset = offsets[0];
            foreach (var candidate in offsets)
            {
                if (new DateTimeOffset(local, candidate).ToUnixTimeMilliseconds()
                    < new DateTimeOffset(local, offset).ToUnixTimeMilliseconds())
                {
                    offset = candidate;
                }
            }
        }
        else
        {
            offset = zone.GetUtcOffset(local);
        }
        return (true, new DateTimeOffset(local, offset).ToUnixTimeMilliseconds(), ambiguous, null);
    }

    /// <summary>
    /// If startAt is 5,000 and afterMs is 100, the scan starts after 4,999, so a fire exactly at
    /// 5,000 counts; once afterMs reaches 4,999 or later, afterMs itself is used.
    /// </summary>
    internal static long? ScanNextCivil(NormalizedSchedule normalized, long afterMs)
    {
        // When startAt lies ahead, scan from just before it so a fire exactly at startAt qualifies.
        var start = normalized.StartAt is { } s && s - 1 > afterMs ? s - 1 : afterMs;
        var cursor = start;
        // Any kind other than calendar is scanned as cron.
        return normalized.Kind == "calendar"
            ? NextCalendar(normalized, cursor)
            : NextCron(normalized, cursor);
    }

    private static long? NextCron(NormalizedSchedule normalized, long afterMs)
    {
        // The cron text is parsed again on every call; an unparseable expression yields no fire.
        var fields = ParseCron(normalized.Cron);
        if (fields is null) return null;
        // Seconds are dropped, so an afterMs of 10:00:30 local gives a first candidate of 10:01.
        // The later check that the time is after afterMs keeps the result strictly later.
        var civil = AddOneMinute(LocalParts(normalized.Timezone, afterMs));
        // Steps one civil minute at a time, for at most 366×4×1440 minutes; a cron that never
        // matches, such as day 31 of month 2, uses up the bound and returns null.
        for (var scanned = 0; scanned < MaxCronScanMinutes; scanned++)
        {
            // Gap minutes fail conversion and are skipped. Each civil minute is visited once and
            // resolves to its earlier instant, so a repeated wall-clock hour fires at most once
            // per matching minute.
            var result = CivilToUtcMs(normalized.Timezone, civil.Year, civil.Month, civil.Day, civil.Hour, civil.Minute);
            if (result.Ok && result.UtcMs > afterMs && MatchesCron(fields, civil) && AllowedCivil(normalized, result.UtcMs, civil))
                return result.UtcMs;
            civil = AddOneMinute(civil);
        }
        return null;
    }

    /// <summary>
    /// Offset 0 is the date of afterMs itself, so a same-day occurrence counts when its time is
    /// still ahead.
    /// </summary>
    private static long? NextCalendar(NormalizedSchedule normalized, long afterMs)
    {
        if (normalized.Calendar is null) return null;
        var after = LocalParts(normalized.Timezone, afterMs);
        // A bounded number of recurrence steps (days, months or years, by recurrence).
        for (var offset = 0; offset < 366 * 4; offset++)
        {
            // Each step is a day for weekly, a month for monthly and nth-weekday, and a year for
            // annual; the 1,464 steps therefore cover about four years of days, 122 years of
            // months, or 1,464 years.
            var date = CalendarDate(normalized.Calendar, after, offset);
            if (date is null) continue;
            var result = CivilToUtcMs(
                normalized.Timezone, date.Value.Year, date.Value.Month, date.Value.Day,
                normalized.Calendar.Hour, normalized.Calendar.Minute);
            // An occurrence at or before afterMs, or one falling in a DST gap, is dropped for that
            // step without being moved to a later time.
            if (!result.Ok || result.UtcMs <= afterMs) continue;
            // Carries the configured hour and minute so that AllowedCivil builds its date key from
            // the local date.
            var civil = date.Value with
            {
                Hour = normalized.Calendar.Hour,
                Minute = normalized.Calendar.Minute
            };
            if (AllowedCivil(normalized, result.UtcMs, civil))
                return result.UtcMs;
        }
        return null;
    }

    /// <summary>
    /// Uses DateTime purely for calendar arithmetic; no time zone is involved in choosing the date.
    /// </summary>
    private static Civil? CalendarDate(CalendarSpec cal, Civil after, int offset)
    {
        if (cal.Recurrence == "weekly")
        {
            // For example, if after is a Wednesday (3) and the target weekday is 1, offsets 0 to 4
            // return null and offset 5 lands on Monday.
            var date = new DateTime(after.Year, after.Month, after.Day, 0, 0, 0, DateTimeKind.Utc).AddDays(offset);
            if ((int)date.DayOfWeek != cal.Weekday) return null;
            return new Civil(date.Year, date.Month, date.Day, 0, 0);
        }
        if (cal.Recurrence == "monthly")
        {
            // Monthly recurrences never roll a day 29–31 into the following month; a month
            // lacking that day produces no occurrence.
            var total = after.Year * 12 + (after.Month - 1) + offset;
            // Months are counted as a zero-based total; for example, month 11 of year Y plus
            // offset 3 gives year Y+1, index 1, which is February after the +1.
            var year = Math.DivRem(total, 12, out var month);
            month += 1;
            // Clamping and then comparing rejects short months; for example, day 31 in a 30-day
            // month clamps to 30, differs from 31 and yields null. Days up to 28 always exist.
            var day = Math.Min(cal.Day ?? 1, DateTime.DaysInMonth(year, month));
            if (cal.Day is >= 29 && day != cal.Day)
                return null;
            return new Civil(year, month, day, 0, 0);
        }
        if (cal.Recurrence == "annual")
        {
            // Annual recurrences step by whole years.
            var year = after.Year + offset;
            var month = cal.Month ?? 1;
            var day = cal.Day ?? 1;
            // Feb 29 on a non-leap year does NOT roll — the occurrence is simply skipped.
            if (month == 2 && day == 29 && !DateTime.IsLeapYear(year))
                return null;
            // Day 31 in a 30-day month never occurs, so a spec such as that passes ReadCalendar
            // but its scan never finds a fire.
            if (day > DateTime.DaysInMonth(year, month))
                return null;
            return new Civil(year, month, day, 0, 0);
        }
        if (cal.Recurrence == "nth-weekday")
        {
            // Month stepping here matches the monthly branch.
            var total = after.Year * 12 + (after.Month - 1) + offset;
            var year = Math.DivRem(total, 12, out var monthZero);
            var month = monthZero + 1;
            var weekday = cal.Weekday ?? 0;
            var nth = cal.Nth ?? 1;
            var resolved = NthWeekday(year, month, weekday, nth);
            return resolved is null ? null : new Civil(year, month, resolved.Value, 0, 0);
        }
        return null;
    }

    /// <summary>
    /// startAt and endAt are inclusive bounds. The date key is the local wall-clock date in the
    /// schedule zone, not the UTC date, so exclusions and holidays follow local days.
    /// </summary>
    private static bool AllowedCivil(NormalizedSchedule normalized, long utcMs, Civil civil)
    {
        if (normalized.StartAt is { } start && utcMs < start) return false;
        if (normalized.EndAt is { } end && utcMs > end) return false;
        var key = $"{civil.Year:D4}-{civil.Month:D2}-{civil.Day:D2}";
        if (normalized.Exclusions.Contains(key)) return false;
        if (normalized.HolidayCalendar == "us-federal" && UsFederalHolidays.Contains(key)) return false;
        return true;
    }

    private static bool MatchesCron(CronFields fields, Civil civil)
    {
        if (!fields.Minutes.Contains(civil.Minute) || !fields.Hours.Contains(civil.Hour) ||
            !fields.Months.Contains(civil.Month))
        {
            return false;
        }
        var dayAny = fields.Days.Count == 31;
        var weekAny = fields.Weekdays.Count == 7;
        // The weekday is derived from the date because Civil.Weekday may be 0 when the Civil came
        // from AddOneMinute.
        var date = new DateTime(civil.Year, civil.Month, civil.Day, 0, 0, 0, DateTimeKind.Utc);
        var weekday = (int)date.DayOfWeek;
        // When both fields are restricted, for example "0 0 1 * 1", the schedule fires on the
        // first of each month and on every Monday.
        if (dayAny && weekAny) return true;
        if (dayAny) return fields.Weekdays.Contains(weekday);
        if (weekAny) return fields.Days.Contains(civil.Day);
        // Vixie-cron: when both are restricted, either matches.
        return fields.Days.Contains(civil.Day) || fields.Weekdays.Contains(weekday);
    }

    /// <summary>
    /// Fields are split on any whitespace, and exactly five must be present.
    /// </summary>
    internal static CronFields? ParseCron(string? expr)
    {
        if (string.IsNullOrWhiteSpace(expr)) return null;
        var parts = expr.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5) return null;
        // The cron extension characters are rejected anywhere in the expression; since fields must
        // also parse as integers, month and day names are never accepted.
        if (Regex.IsMatch(expr, @"[L#?W]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return null;
        var minutes = ParseField(parts[0], 0, 59);
        var hours = ParseField(parts[1], 0, 23);
        var days = ParseField(parts[2], 1, 31);
        var months = ParseField(parts[3], 1, 12);
        // Weekdays accept 0 to 7, and 7 is then folded into 0 as Sunday.
        var weekdays = ParseField(parts[4], 0, 7);
        if (minutes is null || hours is null || days is null || months is null || weekdays is null)
            return null;
        if (weekdays.Contains(7))
        {
            weekdays.Remove(7);
            weekdays.Add(0);
        }
        return new CronFields(minutes, hours, days, months, weekdays);
    }

    private static HashSet<int>? ParseField(string token, int min, int max)
    {
        var output = new HashSet<int>();
        foreach (var rawPart in token.Split(','))
        {
            // An empty list item, as in "1,,2", rejects the whole field.
            if (rawPart.Length == 0) return null;
            var split = rawPart.Split('/', 2);
            var step = split.Length == 2 &&
                       int.TryParse(split[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedStep)
                ? parsedStep
                : split.Length == 1 ? 1 : -1;
            if (step < 1) return null;
            int start;
            int end;
            var range = split[0];
            if (range == "*")
            {
                start = min;
                end = max;
            }
            else if (range.Contains('-', StringComparison.Ordinal))
            {
                // "-5" splits into an empty first part, which fails parsing, so negative values
                // cannot be written.
                var pair = range.Split('-', 2);
                if (!int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out start) ||
                    !int.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out end))
                {
                    return null;
                }
            }
            else if (int.TryParse(range, NumberStyles.Integer, CultureInfo.InvariantCulture, out var single))
            {
                start = end = single;
            }
            else return null;
            // Out-of-bounds or reversed ranges such as "10-5" are rejected; ranges do not wrap
            // around.
            if (start < min || end > max || start > end) return null;
            for (var i = start; i <= end; i += step) output.Add(i);
        }
        return output.Count == 0 ? null : output;
    }

    /// <summary>
    /// Throws for a zone the host cannot resolve, so the scans throw rather than return null.
    /// FromUnixTimeMilliseconds also throws for values outside the DateTimeOffset range.
    /// </summary>
    private static Civil LocalParts(string timeZone, long utcMs)
    {
        var identity = NormalizeTimezoneIdentity(timeZone) ?? timeZone;
        var offset = DateTimeOffset.FromUnixTimeMilliseconds(utcMs);
        if (identity == "UTC")
            return new Civil(offset.UtcDateTime.Year, offset.UtcDateTime.Month, offset.UtcDateTime.Day,
                offset.UtcDateTime.Hour, offset.UtcDateTime.Minute, (int)offset.UtcDateTime.DayOfWeek);
        if (!TryResolveZone(identity, out var zone) || zone is null)
            throw new WorkflowVNextScheduleException("unknown_timezone",
                $"Unknown IANA timezone '{timeZone}'.");
        var local = TimeZoneInfo.ConvertTime(offset, zone);
        return new Civil(local.Year, local.Month, local.Day, local.Hour, local.Minute, (int)local.DayOfWeek);
    }

    /// <summary>
    /// DateTime carries the minute over hour, day, month and year boundaries; the weekday is reset
    /// to 0.
    /// </summary>
    private static Civil AddOneMinute(Civil civil)
    {
        var date = new DateTime(civil.Year, civil.Month, civil.Day, civil.Hour, civil.Minute, 0, DateTimeKind.Unspecified)
            .AddMinutes(1);
        return new Civil(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0);
    }

    /// <summary>
    /// Resolve an IANA identity through the host's time zone data. A failed lookup returns
    /// <c>false</c> instead of guessing.
    /// </summary>
    private static bool TryResolveZone(string identity, out TimeZoneInfo? zone)
    {
        zone = null;
        if (identity == "UTC")
        {
            zone = TimeZoneInfo.Utc;
            return true;
        }
        try
        {
            // If this throws TimeZoneNotFoundException, the non-throwing lookup is tried once and
            // its result is returned; corrupt zone data gives false, and any other exception
            // propagates.
            zone = TimeZoneInfo.FindSystemTimeZoneById(identity);
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.TryFindSystemTimeZoneById(identity, out zone);
        }
        catch (InvalidTimeZoneException)
        {
            return false;
        }
    }

    /// <summary>
    /// For example, " Etc/UTC " becomes "UTC", "GMT" and "Eastern Standard Time" give null, and
    /// "Europe/Paris " is trimmed and kept.
    /// </summary>
    public static string? NormalizeTimezoneIdentity(string? timeZone)
    {
        if (string.IsNullOrWhiteSpace(timeZone)) return null;
        var trimmed = timeZone.Trim();
        if (trimmed == "UTC" || trimmed == "Etc/UTC") return "UTC";
        // Alias acronyms and Windows-style IDs must not silently become IANA identities.
        if (trimmed is "Z" or "GMT" or "EST" or "EDT") return null;
        // Reject Windows-style "Eastern Standard Time" forms.
        if (WindowsTz.IsMatch(trimmed) && !trimmed.Contains('/', StringComparison.Ordinal)) return null;
        // Also rejects any remaining single-segment name, because the pattern needs a slash.
        if (!IanaIdentity.IsMatch(trimmed)) return null;
        return trimmed;
    }

    /// <summary>
    /// True only when the name normalizes and the host can resolve it.
    /// </summary>
    public static bool IsKnownTimezone(string timeZone)
    {
        var identity = NormalizeTimezoneIdentity(timeZone);
        return identity is not null && TryResolveZone(identity, out _);
    }

    /// <summary>
    /// Never reports errors; invalid fields fall back to defaults or null, so callers that need
    /// diagnostics must validate first. Timezone becomes the normalized identity, otherwise the
    /// trimmed raw string, otherwise an empty string.
    /// </summary>
    internal static NormalizedSchedule Normalize(JsonElement raw)
    {
        var source = Unwrap(raw);
        var kind = KindOf(source);
        var catchUp = ReadCatchUp(source);
        // Only calendar schedules read calendar fields, and only cron schedules keep the cron
        // string, so fields belonging to the other kind are dropped.
        var calendar = kind == "calendar" ? ReadCalendar(ObjectProp(source, "calendar") ?? source) : null;
        // Enabled is true unless explicitly false, and paused is true only if explicitly true.
        return new NormalizedSchedule(
            kind,
            NormalizeTimezoneIdentity(StringProp(source, "timezone")) ?? StringProp(source, "timezone")?.Trim() ?? "",
            StringProp(source, "tzdataVersion")?.Trim() ?? "",
            kind == "cron" ? StringProp(source, "cron")?.Trim() : null,
            calendar,
            Int64Prop(source, "startAt"),
            Int64Prop(source, "endAt"),
            ReadExclusions(source),
            HolidayCalendars.Contains(StringProp(source, "holidayCalendar") ?? "")
                ? StringProp(source, "holidayCalendar")!
                : "none",
            NormalizeMisfire(StringProp(source, "misfire")) ?? "skip",
            catchUp,
            Int32Prop(source, "jitterMs") ?? 0,
            Overlaps.Contains(StringProp(source, "overlap") ?? "")
                ? StringProp(source, "overlap")!
                : "skip",
            BoolProp(source, "enabled") != false,
            BoolProp(source, "paused") == true);
    }

    /// <summary>
    /// Fields are joined with '|' in a fixed order, and absent optional parts become empty strings.
    /// Enabled and paused are left out, so pausing or disabling a schedule does not change its fire
    /// identities.
    /// </summary>
    internal static string DefinitionHash(NormalizedSchedule normalized)
    {
        var calendarRecord = normalized.Calendar is null
            ? ""
            : $"{normalized.Calendar.Recurrence}:{normalized.Calendar.Month}:{normalized.Calendar.Day}:" +
              $"{normalized.Calendar.Weekday}:{normalized.Calendar.Nth}:{normalized.Calendar.Hour}:{normalized.Calendar.Minute}";
        var catchUp = normalized.CatchUp is null
            ? ""
            : $"{normalized.CatchUp.MaxFires}:{normalized.CatchUp.WindowMs}";
        var record = string.Join('|',
            normalized.Kind,
            normalized.Timezone,
            normalized.TzdataVersion,
            normalized.Cron ?? "",
            calendarRecord,
            normalized.StartAt?.ToString(CultureInfo.InvariantCulture) ?? "",
            normalized.EndAt?.ToString(CultureInfo.InvariantCulture) ?? "",
            string.Join(',', normalized.Exclusions),
            normalized.HolidayCalendar,
            normalized.Misfire,
            catchUp,
            normalized.JitterMs.ToString(CultureInfo.InvariantCulture),
            normalized.Overlap);
        // The result is always eight lowercase hex digits.
        return Fnv1a32Hex(record);
    }

    /// <summary>
    /// Optional fields are omitted when null, while exclusions, misfire, jitter and overlap are
    /// always written.
    /// </summary>
    internal static JsonElement ToJson(NormalizedSchedule normalized)
        => JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("kind", normalized.Kind);
            writer.WriteString("timezone", normalized.Timezone);
            writer.WriteString("tzdataVersion", normalized.TzdataVersion);
            if (normalized.Cron is not null) writer.WriteString("cron", normalized.Cron);
            if (normalized.Calendar is { } cal)
            {
                writer.WritePropertyName("calendar");
                writer.WriteStartObject();
                writer.WriteString("recurrence", cal.Recurrence);
                if (cal.Month is { } month) writer.WriteNumber("month", month);
                if (cal.Day is { } day) writer.WriteNumber("day", day);
                if (cal.Weekday is { } weekday) writer.WriteNumber("weekday", weekday);
                if (cal.Nth is { } nth) writer.WriteNumber("nth", nth);
                writer.WriteNumber("hour", cal.Hour);
                writer.WriteNumber("minute", cal.Minute);
                writer.WriteEndObject();
            }
            if (normalized.StartAt is { } startAt) writer.WriteNumber("startAt", startAt);
            if (normalized.EndAt is { } endAt) writer.WriteNumber("endAt", endAt);
            writer.WritePropertyName("exclusions");
            writer.WriteStartArray();
            foreach (var item in normalized.Exclusions) writer.WriteStringValue(item);
            writer.WriteEndArray();
            writer.WriteString("holidayCalendar", normalized.HolidayCalendar);
            writer.WriteString("misfire", normalized.Misfire);
            if (normalized.CatchUp is { } bounds)
            {
                writer.WritePropertyName("catchUp");
                writer.WriteStartObject();
                writer.WriteNumber("maxFires", bounds.MaxFires);
                writer.WriteNumber("windowMs", bounds.WindowMs);
                writer.WriteEndObject();
            }
            writer.WriteNumber("jitterMs", normalized.JitterMs);
            writer.WriteString("overlap", normalized.Overlap);
            writer.WriteBoolean("enabled", normalized.Enabled);
            writer.WriteBoolean("paused", normalized.Paused);
            writer.WriteEndObject();
        });

    /// <summary>
    /// Only an explicit cron or calendar kind is taken at face value; anything else is inferred
    /// from a calendar object or a recurrence string.
    /// </summary>
    private static string KindOf(JsonElement source)
    {
        var explicitKind = StringProp(source, "kind");
        if (explicitKind is not null && ScheduleKinds.Contains(explicitKind)) return explicitKind;
        return ObjectProp(source, "calendar") is not null ||
               StringProp(source, "recurrence") is not null
            ? "calendar"
            : "cron";
    }

    /// <summary>
    /// Only an object-valued schedule property is merged; a string or array is left in place.
    /// </summary>
    private static JsonElement Unwrap(JsonElement raw)
    {
        if (raw.ValueKind == JsonValueKind.Object &&
            raw.TryGetProperty("schedule", out var nested) &&
            nested.ValueKind == JsonValueKind.Object)
        {
            return Merge(raw, nested);
        }
        return raw;
    }

    /// <summary>
    /// The left side's schedule property is dropped and the right side's properties are appended;
    /// duplicate names then resolve to the later, right-hand value when read. The output is
    /// reparsed through JsonWrite.
    /// </summary>
    private static JsonElement Merge(JsonElement left, JsonElement right)
        => JsonWrite(writer =>
        {
            writer.WriteStartObject();
            foreach (var property in left.EnumerateObject())
            {
                if (property.Name == "schedule") continue;
                writer.WritePropertyName(property.Name);
                property.Value.WriteTo(writer);
            }
            foreach (var property in right.EnumerateObject())
            {
                writer.WritePropertyName(property.Name);
                property.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
        });

    /// <summary>
    /// Any other value ends as null, which ValidateSchedule reports and Normalize turns into skip.
    /// </summary>
    private static string? NormalizeMisfire(string? value)
        => value switch
        {
            null or "" or "skip" => "skip",
            "fire_once" or "fire-once" => "fire-once",
            "catch_up" or "catch-up" => "catch-up",
            _ => Misfires.Contains(value) ? value : null
        };

    /// <summary>
    /// Bounds come from a nested catchUp object if there is one, otherwise from the schedule
    /// itself, under either name form; for example, {"catchUp":{"maxFires":5,"windowMs":3600000}}
    /// gives (5, 3600000).
    /// </summary>
    private static CatchUpBounds? ReadCatchUp(JsonElement source)
    {
        var catchUp = ObjectProp(source, "catchUp") ?? source;
        var maxFires = Int32Prop(catchUp, "maxFires") ?? Int32Prop(catchUp, "catchUpMaxFires");
        var windowMs = Int64Prop(catchUp, "windowMs") ?? Int64Prop(catchUp, "catchUpWindowMs");
        if (maxFires is null || windowMs is null) return null;
        // The literal 32 matches MaxCatchUpFires; 0 or 33 both yield null.
        if (maxFires is < 1 or > 32) return null;
        if (windowMs is < 1 or > MaxCatchUpWindowMs) return null;
        return new CatchUpBounds(maxFires.Value, windowMs.Value);
    }

    /// <summary>
    /// Every recurrence requires an hour of 0–23 and a minute of 0–59.
    /// </summary>
    private static CalendarSpec? ReadCalendar(JsonElement raw)
    {
        if (raw.ValueKind != JsonValueKind.Object) return null;
        var recurrence = StringProp(raw, "recurrence");
        if (recurrence is null || !CalendarRecurrences.Contains(recurrence)) return null;
        var hour = Int32Prop(raw, "hour");
        var minute = Int32Prop(raw, "minute");
        if (hour is null || hour < 0 || hour > 23) return null;
        if (minute is null || minute < 0 || minute > 59) return null;
        if (recurrence == "weekly")
        {
            var weekday = Int32Prop(raw, "weekday");
            if (weekday is null || weekday < 0 || weekday > 6) return null;
            return new CalendarSpec(recurrence, null, null, weekday, null, hour.Value, minute.Value);
        }
        if (recurrence == "monthly")
        {
            var day = Int32Prop(raw, "day");
            if (day is null || day < 1 || day > 31) return null;
            return new CalendarSpec(recurrence, null, day, null, null, hour.Value, minute.Value);
        }
        if (recurrence == "annual")
        {
            var month = Int32Prop(raw, "month");
            var day = Int32Prop(raw, "day");
            if (month is null || month < 1 || month > 12) return null;
            if (day is null || day < 1 || day > 31) return null;
            return new CalendarSpec(recurrence, month, day, null, null, hour.Value, minute.Value);
        }
        // nth-weekday
        var weekdayNth = Int32Prop(raw, "weekday");
        // Only nth-weekday reaches this point, because unknown recurrences were rejected earlier;
        // nth 5 means the last such weekday of the month.
        var nth = Int32Prop(raw, "nth");
        if (weekdayNth is null || weekdayNth < 0 || weekdayNth > 6) return null;
        if (nth is null || nth < 1 || nth > 5) return null;
        return new CalendarSpec(recurrence, null, null, weekdayNth, nth, hour.Value, minute.Value);
    }

    /// <summary>
    /// Invalid items are dropped silently, then the rest are de-duplicated and sorted ordinally so
    /// that input order and repeats do not affect the hash.
    /// </summary>
    private static IReadOnlyList<string> ReadExclusions(JsonElement source)
    {
        if (!source.TryGetProperty("exclusions", out var exclusions) ||
            exclusions.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        return exclusions.EnumerateArray()
            .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : null)
            .Where(item => item is not null && IsoDate.IsMatch(item))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Null or empty values are never secrets; the marker check runs before the general check.
    /// </summary>
    public static bool LooksLikeSecret(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        if (value.Contains(SecretCanary, StringComparison.Ordinal))
            return true;
        return WorkflowVNextInputs.LooksLikePlaintextSecret(value);
    }

    /// <summary>
    /// Only top-level property names and string values are examined. Names kind and schedule are
    /// skipped, and object or array values are not descended into.
    /// </summary>
    private static void RejectSecrets(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind == JsonValueKind.String && LooksLikeSecret(value.GetString()))
        {
            diagnostics.Add(Error("secret_in_schedule",
                "Schedule identity cannot contain secrets.", path));
            return;
        }
        if (value.ValueKind != JsonValueKind.Object) return;
        foreach (var property in value.EnumerateObject())
        {
            if (property.Name is "kind" or "schedule") continue;
            // A suspicious name is reported once per property, and its value is not checked as
            // well.
            if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || LooksLikeSecret(property.Name))
            {
                diagnostics.Add(Error("secret_in_schedule",
                    "Schedule identity cannot contain secret fields.", path + "/" + property.Name));
            }
            else if (property.Value.ValueKind == JsonValueKind.String &&
                     LooksLikeSecret(property.Value.GetString()))
            {
                diagnostics.Add(Error("secret_in_schedule",
                    "Schedule identity cannot contain secrets.", path + "/" + property.Name));
            }
        }
    }

    /// <summary>
    /// Collects every matching day in the month. For a month starting on Monday with 31 days, the
    /// Mondays are 1, 8, 15, 22 and 29, so nth 2 gives 8 and nth 5 gives 29; in a month with only
    /// four, nth 5 gives the fourth.
    /// </summary>
    private static int? NthWeekday(int year, int month, int weekday, int nth)
    {
        var days = new List<int>();
        var count = DateTime.DaysInMonth(year, month);
        for (var day = 1; day <= count; day++)
        {
            if ((int)new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc).DayOfWeek == weekday)
                days.Add(day);
        }
        if (nth == 5) return days.Count == 0 ? null : days[^1];
        // Asking for a position beyond those found, for example nth 4 with fewer matches, yields
        // no occurrence.
        if (nth - 1 < 0 || nth - 1 >= days.Count) return null;
        return days[nth - 1];
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-8 record. Not a cryptographic digest; it is a stable,
    /// dependency-free, cross-platform value that a conformance consumer can reproduce.
    /// </summary>
    private static uint Fnv1a32(string text)
    {
        // These are the standard FNV-1a 32-bit offset basis and prime.
        const uint offset = 0x811C9DC5;
        const uint prime = 0x01000193;
        var hash = offset;
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            hash ^= b;
            // Relies on uint multiplication wrapping modulo 2^32.
            hash *= prime;
        }
        return hash;
    }

    private static string Fnv1a32Hex(string text) =>
        Fnv1a32(text).ToString("x8", CultureInfo.InvariantCulture);

    /// <summary>
    /// The writer is disposed, which flushes it, before the bytes are read; Clone lets the element
    /// outlive the disposed document.
    /// </summary>
    private static JsonElement JsonWrite(Action<Utf8JsonWriter> write)
    {
        using var stream = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
            write(writer);
        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The target must be an object, because JsonElement.TryGetProperty throws otherwise;
    /// non-string values yield null.
    /// </summary>
    internal static string? StringProp(JsonElement document, string name)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    /// <summary>
    /// Fractional numbers such as 1.5, and values beyond the int range, yield null.
    /// </summary>
    private static int? Int32Prop(JsonElement document, string name)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
            return null;
        if (value.TryGetInt32(out var exact)) return exact;
        if (!value.TryGetInt64(out var wide) || wide < int.MinValue || wide > int.MaxValue) return null;
        return (int)wide;
    }

    /// <summary>
    /// Fractional numbers and values beyond the long range yield null.
    /// </summary>
    private static long? Int64Prop(JsonElement document, string name)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
            return null;
        return value.TryGetInt64(out var wide) ? wide : null;
    }

    /// <summary>
    /// Returns null for an absent or non-boolean value, letting callers choose their own default.
    /// </summary>
    private static bool? BoolProp(JsonElement document, string name)
    {
        if (!document.TryGetProperty(name, out var value) ||
            value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// Returning a nullable copy lets callers fall back with ?? to the parent element.
    /// </summary>
    private static JsonElement? ObjectProp(JsonElement document, string name)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object)
            return null;
        return value;
    }

    /// <summary>
    /// Every diagnostic built here has severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path)
        => new(code, message, "error", path);
}
