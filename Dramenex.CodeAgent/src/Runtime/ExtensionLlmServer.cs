using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Host side of an extension LLM adapter process that speaks over stdio: the process is started
/// once with the configured command, arguments, environment and working directory; each chat is one
/// JSON line (an <see cref="AdapterChatRequest"/>) on its stdin, answered by JSON lines (each an
/// <see cref="AdapterChatEvent"/>) on its stdout up to the event with Done set. One chat runs at a
/// time; a process that exits is started again for the next chat.
/// </summary>
internal sealed class ExtensionLlmServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AdapterProcessConfig _config;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;

    public ExtensionLlmServer(AdapterProcessConfig config, ILogger? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? NullLogger.Instance;
    }

    public async IAsyncEnumerable<AdapterChatEvent> StreamChatAsync(
        AdapterChatRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var completed = false;
        try
        {
            var process = EnsureStarted();
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, Json).AsMemory(), cancellationToken).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
            while (true)
            {
                using var read = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                if (_config.ReadTimeout is { } timeout) read.CancelAfter(timeout);
                var line = await process.StandardOutput.ReadLineAsync(read.Token).ConfigureAwait(false);
                if (line is null)
                {
                    completed = true;
                    yield return new AdapterChatEvent(null, true, null, null, null, "adapter process ended the stream");
                    yield break;
                }
                if (string.IsNullOrWhiteSpace(line)) continue;
                var ev = JsonSerializer.Deserialize<AdapterChatEvent>(line, Json)
                    ?? throw new InvalidOperationException("Extension LLM adapter sent an empty event.");
                completed = ev.Done;
                yield return ev;
                if (ev.Done) yield break;
            }
        }
        finally
        {
            // A chat left before its Done event (cancelled, failed, abandoned) would leave its
            // remaining lines for the next chat to read, so the process is ended and restarted.
            if (!completed && _process is { HasExited: false } process)
                process.Kill(entireProcessTree: true);
            _gate.Release();
        }
    }

    private Process EnsureStarted()
    {
        if (_process is { HasExited: false }) return _process;
        _process?.Dispose();
        var start = new ProcessStartInfo(_config.Command)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = _config.WorkingDirectory ?? string.Empty,
        };
        foreach (var arg in _config.Args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in _config.Env) start.Environment[name] = value;
        var process = Process.Start(start) ?? throw new InvalidOperationException("Extension LLM adapter process did not start.");
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) _logger.LogDebug("adapter: {Line}", e.Data); };
        process.BeginErrorReadLine();
        return _process = process;
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is { } process)
        {
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(2000)) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
        _gate.Dispose();
    }
}
