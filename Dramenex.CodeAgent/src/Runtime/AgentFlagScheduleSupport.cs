/*
 * Turns a scheduling request into a markdown record under .dramenex/schedules. When the run
 * options supply a watch registry, it also registers a watch timed to the due date. RegisterAsync
 * takes the flag state's schedule intent, or the turn text, and passes it to ParseDueAt for a due
 * time and to ExtractCommand for an optional command. The record is written before the watch is
 * registered, so it exists even if registration throws. A found command gets a command probe;
 * otherwise a reminder probe carries the masked intent, capped at 500 characters.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Dramenex.CodeAgent.Watch;

namespace Dramenex.CodeAgent.Runtime;

internal static partial class AgentFlagScheduleSupport
{
    private const int ScheduleTextLimit = 4000;

    private static readonly Regex ApiKeyPattern = new(
        @"\bsk-(?:ant|proj|live|test|admin|service)?[A-Za-z0-9_-]{12,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex BearerTokenPattern = new(
        @"(?i)\b(bearer\s+)[A-Za-z0-9._-]{16,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static async Task<ScheduleRegistrationResult> RegisterAsync(
        CodeAgentRunOptions options,
        ICodeAgentSession session,
        CodeAgentTurn turn,
        string latestAssistantText,
        CancellationToken cancellationToken)
    {
        // The ?? operator falls back only on null. An empty schedule intent is kept and then
        // parses to the one-minute default.
        var intent = turn.AgentFlagState?.ScheduleIntent ?? turn.Text;
        // Now carries the local offset, so a clock time such as "at 14:30" is read as local time.
        var dueAt = ParseDueAt(intent, DateTimeOffset.Now);
        var command = ExtractCommand(intent);
        var directory = Path.Combine(options.WorkingDirectory, ".dramenex", "schedules");
        Directory.CreateDirectory(directory);

        var fileName = $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{SafeFileToken(turn.Id)}.md";
        var path = Path.Combine(directory, fileName);
        var markdown = BuildMarkdown(options, turn, latestAssistantText, dueAt, command);
        await File.WriteAllTextAsync(path, markdown, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);

        WatchHandle? handle = null;
        // Without a watch registry, the record is still written and the result carries a null
        // handle.
        if (options.Watches is not null)
        {
            // DateTimeOffset subtraction compares instants, so a local due time and UTC now need
            // no conversion. A due time already past is clamped to zero delay.
            var delay = dueAt - DateTimeOffset.UtcNow;
            if (delay < TimeSpan.Zero)
                delay = TimeSpan.Zero;

            IWatchProbe probe = command is null
                ? new ScheduledReminderProbe(dueAt, "Dramenex /schedule", RedactAndTruncate(intent, 500))
                : new ScheduledCommandProbe(dueAt, options.WorkingDirectory, command, 60000);

            // Timeout grows with the delay, giving every watch five minutes of margin past its due
            // time.
            handle = await options.Watches.RegisterAsync(new WatchRequest
            {
                Probe = probe,
                Interval = TimeSpan.FromSeconds(5),
                Timeout = delay + TimeSpan.FromMinutes(5),
                NotifyServerUrl = options.DramenexServerUrl,
                NotifyBearerToken = options.DramenexServerToken,
                SessionId = options.SessionId,
                NotificationEmitter = session.NotificationEmitter
            }, cancellationToken).ConfigureAwait(false);
        }

        return new ScheduleRegistrationResult(path, dueAt, handle);
    }

    /// <summary>
    /// Tries, in order, a backtick-quoted command after run, execute or start, then a double-quoted
    /// one, then text after a "command:" or "cmd:" label. The first pattern that matches wins, even
    /// if its capture trims to nothing and yields null. Example: "at 14:30 run `npm test`" gives
    /// "npm test".
    /// </summary>
    internal static string? ExtractCommand(string text)
    {
        var source = text ?? string.Empty;
        var match = FencedCommandPattern().Match(source);
        if (match.Success)
            return CleanCommand(match.Groups["cmd"].Value);

        match = QuotedCommandPattern().Match(source);
        if (match.Success)
            return CleanCommand(match.Groups["cmd"].Value);

        match = LabelledCommandPattern().Match(source);
        if (match.Success)
            return CleanCommand(match.Groups["cmd"].Value);

        return null;
    }

    /// <summary>
    /// Checks an HH:MM clock time first, then "&lt;n&gt; &lt;unit&gt;", then "one &lt;unit&gt;",
    /// then the bare word "tomorrow". Otherwise it defaults to one minute from now.
    /// </summary>
    internal static DateTimeOffset ParseDueAt(string text, DateTimeOffset now)
    {
        var source = text ?? string.Empty;

        var absolute = AbsoluteTimePattern().Match(source);
        if (absolute.Success &&
            int.TryParse(absolute.Groups["hour"].Value, out var hour) &&
            int.TryParse(absolute.Groups["minute"].Value, out var minute) &&
            hour is >= 0 and <= 23 &&
            minute is >= 0 and <= 59)
        {
            // Example: with now at 15:00, "at 14:30" becomes 14:30 today, which is not after now,
            // so it becomes 14:30 tomorrow. "tomorrow at 09:00" starts from tomorrow's date.
            var baseDate = source.Contains("tomorrow", StringComparison.OrdinalIgnoreCase)
                ? now.Date.AddDays(1)
                : now.Date;
            var due = new DateTimeOffset(baseDate.AddHours(hour).AddMinutes(minute), now.Offset);
            // A time equal to now also rolls forward a day, so this branch always returns a time
            // after now.
            return due <= now ? due.AddDays(1) : due;
        }

        var relative = RelativeTimePattern().Match(source);
        // A zero count, or digits too long for an int, fail here and fall through. "in 10 minutes"
        // adds 10 minutes.
        if (relative.Success && int.TryParse(relative.Groups["value"].Value, out var amount) && amount > 0)
            return AddUnit(now, amount, relative.Groups["unit"].Value);

        var wordRelative = WordTimePattern().Match(source);
        // Only the word "one" is understood, so "two hours" ends up at the one-minute default.
        if (wordRelative.Success)
            return AddUnit(now, 1, wordRelative.Groups["unit"].Value);

        if (source.Contains("tomorrow", StringComparison.OrdinalIgnoreCase))
            return now.AddDays(1);

        return now.AddMinutes(1);
    }

    private static DateTimeOffset AddUnit(DateTimeOffset now, int amount, string unit)
    {
        // Units match by prefix, so "secs", "hrs" and "days" map like their singular forms.
        // Minutes and any other unit fall to minutes.
        if (unit.StartsWith("sec", StringComparison.OrdinalIgnoreCase))
            return now.AddSeconds(amount);
        if (unit.StartsWith("hour", StringComparison.OrdinalIgnoreCase) || unit.StartsWith("hr", StringComparison.OrdinalIgnoreCase))
            return now.AddHours(amount);
        if (unit.StartsWith("day", StringComparison.OrdinalIgnoreCase))
            return now.AddDays(amount);
        return now.AddMinutes(amount);
    }

    private static string BuildMarkdown(CodeAgentRunOptions options, CodeAgentTurn turn, string latestAssistantText, DateTimeOffset dueAt, string? command)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Dramenex Schedule Request");
        sb.AppendLine();
        sb.AppendLine($"- Created: {DateTimeOffset.UtcNow:O}");
        sb.AppendLine($"- Due: {dueAt:O}");
        sb.AppendLine($"- Working directory: `{options.WorkingDirectory}`");
        sb.AppendLine($"- Status: scheduled");
        sb.AppendLine($"- Type: {(string.IsNullOrWhiteSpace(command) ? "reminder" : "command")}");
        if (!string.IsNullOrWhiteSpace(turn.AgentFlagState?.ScheduleIntent))
            sb.AppendLine($"- Schedule intent: {RedactAndTruncate(turn.AgentFlagState.ScheduleIntent!, ScheduleTextLimit)}");
        if (!string.IsNullOrWhiteSpace(command))
            sb.AppendLine($"- Command: `{RedactAndTruncate(command!, ScheduleTextLimit)}`");
        if (!string.IsNullOrWhiteSpace(turn.AgentFlagState?.ActiveGoal))
            sb.AppendLine($"- Active goal: {RedactAndTruncate(turn.AgentFlagState.ActiveGoal!, ScheduleTextLimit)}");
        sb.AppendLine();
        sb.AppendLine("## Current Request");
        sb.AppendLine(RedactAndTruncate(turn.AgentFlagState?.ScheduleIntent ?? turn.Text, ScheduleTextLimit));
        sb.AppendLine();
        sb.AppendLine("## Latest Result");
        sb.AppendLine(RedactAndTruncate(latestAssistantText, ScheduleTextLimit));
        return sb.ToString();
    }

    private static string RedactAndTruncate(string value, int maxChars)
    {
        var text = value ?? string.Empty;
        text = ApiKeyPattern.Replace(text, "[redacted-api-key]");
        text = BearerTokenPattern.Replace(text, "$1[redacted-token]");

        if (text.Length <= maxChars)
            return text;

        return text[..maxChars].TrimEnd() + $"\n\n[truncated {text.Length - maxChars} chars]";
    }

    private static string? CleanCommand(string command)
    {
        var trimmed = command.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    private static string SafeFileToken(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var token = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        return string.IsNullOrWhiteSpace(token) ? Guid.NewGuid().ToString("N") : token;
    }

    /// <summary>
    /// The optional "in" is consumed along with the number. Units accept singular, plural and short
    /// forms, ignoring case.
    /// </summary>
    [GeneratedRegex(@"\b(?:in\s+)?(?<value>\d+)\s*(?<unit>seconds?|secs?|minutes?|mins?|hours?|hrs?|days?)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RelativeTimePattern();

    [GeneratedRegex(@"\bone\s+(?<unit>second|sec|minute|min|hour|hr|day)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex WordTimePattern();

    /// <summary>
    /// The hour allows 0 to 23 with an optional leading digit, and the minute 00 to 59. So "9:05"
    /// and "09:05" both match, with or without "at".
    /// </summary>
    [GeneratedRegex(@"\b(?:at\s+)?(?<hour>[01]?\d|2[0-3]):(?<minute>[0-5]\d)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AbsoluteTimePattern();

    [GeneratedRegex("\\b(?:run|execute|start)\\s+`(?<cmd>[^`]+)`", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FencedCommandPattern();

    [GeneratedRegex("\\b(?:run|execute|start)\\s+\"(?<cmd>[^\"]+)\"", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex QuotedCommandPattern();

    /// <summary>
    /// Without Multiline, $ anchors at the end of the text and . stops at line breaks. So the label
    /// matches only on the last line, and the capture takes the rest of that line.
    /// </summary>
    [GeneratedRegex(@"\b(?:command|cmd)\s*:\s*(?<cmd>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LabelledCommandPattern();
}

/// <summary>
/// Path is the written record, DueAt is the parsed due time, and Handle is null when no watch was
/// registered.
/// </summary>
internal sealed record ScheduleRegistrationResult(string Path, DateTimeOffset DueAt, WatchHandle? Handle);
