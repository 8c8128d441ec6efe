using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Logging;

/// <summary>
/// Configuration for <see cref="FileLoggerProvider"/>. All fields are bindable from
/// <c>Dramenex:Logging:File</c>; the <see cref="Directory"/> field defaults to
/// <c>~/.dramenex/logs</c> and is tilde-resolved at logger construction time.
/// </summary>
public sealed class FileLoggerOptions
{
    /// <summary>
    /// Options bind from this configuration path, so renaming it moves where existing settings are
    /// read from.
    /// </summary>
    public const string SectionName = "Dramenex:Logging:File";

    /// <summary>
    /// Directory where daily log files are written. Defaults to
    /// <c>~/.dramenex/logs</c>.
    /// </summary>
    public string Directory { get; set; } = "~/.dramenex/logs";

    /// <summary>
    /// Minimum severity that will be queued for output.
    /// </summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;

    /// <summary>
    /// Days of logs to keep on disk. Older daily files are removed on startup and
    /// again when a new day rolls over. Set to <c>0</c> to keep all logs forever.
    /// </summary>
    public int RetentionDays { get; set; } = 14;

    /// <summary>
    /// Bound on the in-flight queue. When full, new log calls block briefly until
    /// the drain catches up; this is intentional backpressure rather than drops.
    /// </summary>
    public int QueueCapacity { get; set; } = 4096;

    /// <summary>
    /// How often the disk writer flushes (in milliseconds). Larger values reduce
    /// syscall volume at the cost of some buffered-loss risk on a crash. The default
    /// 100 ms is a comfortable middle ground.
    /// </summary>
    public int FlushIntervalMilliseconds { get; set; } = 100;

    /// <summary>
    /// File name prefix. Lines are written to files named
    /// <c>{prefix}-YYYY-MM-DD.log</c> in <see cref="Directory"/>.
    /// </summary>
    public string FilePrefix { get; set; } = "daemon";

    /// <summary>
    /// Maximum size of a single daily log file, in bytes. When the current file
    /// exceeds this size, a suffixed file <c>{prefix}-YYYY-MM-DD.N.log</c> is opened.
    /// Set to <c>0</c> to disable size-based rotation (one file per UTC day).
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 256L * 1024 * 1024;

    /// <summary>
    /// Resolves a tilde-prefixed directory string to an absolute path.
    /// </summary>
    public string ResolveDirectory()
    {
        // A null or empty bound value falls back to the default, so it never resolves to the
        // working directory.
        var raw = string.IsNullOrEmpty(Directory) ? "~/.dramenex/logs" : Directory;
        // Explicit "~" → home directory.
        if (raw == "~")
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // "~/…" or "~\…" → home + remainder. Path.GetFullPath would treat the literal
        // "~" as a relative directory under cwd, which is rarely what users want.
        if (raw.StartsWith("~/", StringComparison.Ordinal) || raw.StartsWith("~\\", StringComparison.Ordinal))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Extra separators are dropped: "~//logs" and "~/logs" both give "{home}/logs".
            var rest = raw[2..].TrimStart('/', '\\');
            return Path.GetFullPath(Path.Combine(home, rest));
        }
        // Non-tilde paths get %NAME% environment variables expanded, and relative results resolve
        // against the current working directory.
        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(raw));
    }
}
