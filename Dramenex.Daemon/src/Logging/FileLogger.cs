using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Logging;

/// <summary>
/// Single-consumer file logger. Each call to <see cref="Log"/> enqueues a pre-formatted
/// line into the parent <see cref="FileLogSink"/>; the sink's drain task is the only
/// writer to the log file, so no locking is needed on the hot path.
/// </summary>
internal sealed class FileLogger : ILogger
{
    private readonly string _category;
    private readonly FileLogSink _sink;
    private readonly TimeProvider _clock;

    public FileLogger(string category, FileLogSink sink, TimeProvider clock)
    {
        _category = category;
        _sink = sink;
        _clock = clock;
    }

    // Scopes are not modelled by this provider — ILogger.BeginScope must return non-null,
    // so we hand back a no-op disposable whose only job is to satisfy the contract.
    public IDisposable BeginScope<TState>(TState state) where TState : notnull
        => NullScope.Instance;

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // Only LogLevel.None is rejected here, so every other level, Trace included, is formatted
        // and queued.
        if (!IsEnabled(logLevel)) return;
        ArgumentNullException.ThrowIfNull(formatter);

        var message = formatter(state, exception);
        // An empty message with an exception still writes a header line followed by the indented
        // exception text. An empty message with no exception writes nothing.
        if (string.IsNullOrEmpty(message) && exception is null) return;

        // Build the line off the hot path so the file-write loop only handles
        // pre-formatted strings. StringBuilder is cheap to allocate — single short run.
        var sb = new StringBuilder(256);
        AppendLine(sb, FormatHeader(logLevel), message);
        if (exception is not null)
            AppendIndented(sb, exception.ToString());

        _sink.Enqueue(sb.ToString());
    }

    private string FormatHeader(LogLevel level)
    {
        // The header time is local, while file names use the UTC date, so near midnight a line's
        // date can differ from its file's date.
        var ts = _clock.GetLocalNow().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        return $"[{ts}] [{LevelTag(level)}] [{_category}]";
    }

    /// <summary>
    /// Levels outside the known set are tagged "LOG" rather than throwing.
    /// </summary>
    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Trace       => "TRC",
        LogLevel.Debug       => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning     => "WRN",
        LogLevel.Error       => "ERR",
        LogLevel.Critical    => "CRT",
        _                    => "LOG",
    };

    private static void AppendLine(StringBuilder sb, string header, string message)
    {
        // Multi-line messages indent continuation lines so a single log event
        // stays visually grouped when grepping/tailing.
        var lines = message.Split('\n');
        if (lines.Length == 0) return;
        // Trimming '\r' turns CRLF messages into LF-only output: "a\r\nb" becomes "{header} a\n"
        // and then "    b\n".
        sb.Append(header).Append(' ').Append(lines[0].TrimEnd('\r')).Append('\n');
        for (var i = 1; i < lines.Length; i++)
            sb.Append("    ").Append(lines[i].TrimEnd('\r')).Append('\n');
    }

    private static void AppendIndented(StringBuilder sb, string text)
    {
        // Every exception line is indented, including the first, so the whole trace nests under
        // the header line.
        var lines = text.Split('\n');
        foreach (var l in lines)
            sb.Append("    ").Append(l.TrimEnd('\r')).Append('\n');
    }

    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        public void Dispose() { /* no-op */ }
    }
}
