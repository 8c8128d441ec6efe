using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Logging;

/// <summary>
/// Logger provider that funnels every <see cref="ILogger"/> through a single
/// <see cref="FileLogSink"/>. The sink owns the channel and the disk-drain task; this
/// type is a thin per-category factory.
/// </summary>
[ProviderAlias("File")]
public sealed class FileLoggerProvider : ILoggerProvider, IAsyncDisposable
{
    private readonly FileLogSink _sink;
    private readonly TimeProvider _clock;
    private readonly LogLevel _floor;
    /// <summary>
    /// Loggers are cached per category with ordinal comparison, so "App" and "app" get separate
    /// instances. All of them share the one sink.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new(StringComparer.Ordinal);

    /// <summary>
    /// Production constructor — wires <see cref="IOptions{TOptions}"/> to the sink.
    /// </summary>
    public FileLoggerProvider(IOptions<FileLoggerOptions> options, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _clock = clock ?? TimeProvider.System;
        // IOptions yields a single value, so the level is fixed for the provider's lifetime.
        _floor = options.Value.MinimumLevel;
        // Building the sink creates the log directory, sweeps old files and starts the drain task,
        // all during provider construction.
        _sink = new FileLogSink(options, _clock);
    }

    /// <summary>
    /// Resolved log directory path — useful for diagnostics/tail tooling.
    /// </summary>
    public string LogDirectory => _sink.Directory;

    /// <summary>
    /// Path of the file currently receiving writes, or null if rotation hasn't run yet.
    /// </summary>
    public string? CurrentFilePath => _sink.CurrentFilePath;

    /// <summary>
    /// Under a race GetOrAdd can run the factory more than once, but only one instance is kept. The
    /// extras hold no resources.
    /// </summary>
    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, name => new FileLogger(name, _sink, _clock));

    /// <inheritdoc />
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _sink.DisposeAsync();

    internal bool ShouldLog(LogLevel level) => level >= _floor;
}
