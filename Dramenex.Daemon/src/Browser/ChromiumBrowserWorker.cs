/*
 * Launches the worker as a child process and relays actions to it. Start picks the program and
 * runs it, and CallAsync writes a request and reads the matching answer line while holding a
 * one-slot semaphore. DisposeAsync closes the worker's input, waits briefly, and then kills it if
 * it is still running.
 */
namespace Dramenex.Daemon.Browser;

internal sealed record BrowserRpcRequest(string Id, string Action, object? Payload);

internal sealed record BrowserRpcResponse(string Id, bool Ok, object? Result = null, string? Error = null);

/// <summary>
/// The browser engine process of one browser session: `dramenex-browser-worker`, looked for beside
/// the daemon and then on PATH, speaks one JSON request per line on stdin and answers one JSON
/// response per line on stdout. Requests are sent one at a time.
/// </summary>
internal sealed class ChromiumBrowserWorker : IAsyncDisposable
{
    internal const string ProgramName = "dramenex-browser-worker";
    /// <summary>
    /// Web defaults write camelCase names, so requests carry id, action and payload, the same names
    /// that are read back from responses.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
    private readonly System.Diagnostics.Process _process;
    /// <summary>
    /// Holding this across the write and the read keeps each response line paired with the request
    /// that produced it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private ChromiumBrowserWorker(System.Diagnostics.Process process) => _process = process;

    public static ChromiumBrowserWorker Start(string? initialUrl)
    {
        // The daemon's own directory is tried first, then each PATH entry in order, and the first
        // existing file named exactly ProgramName wins.
        var program = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            .Select(directory => Path.Combine(directory, ProgramName))
            .FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException($"{ProgramName} is not installed beside the daemon or on PATH.");
        var start = new System.Diagnostics.ProcessStartInfo(program)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // A null or blank URL adds no argument.
        if (!string.IsNullOrWhiteSpace(initialUrl)) start.ArgumentList.Add(initialUrl);
        return new ChromiumBrowserWorker(System.Diagnostics.Process.Start(start)
            ?? throw new InvalidOperationException($"{ProgramName} did not start."));
    }

    public bool HasExited => _process.HasExited;

    /// <summary>Sends one action and returns its result; a refused action throws with the engine's error, a bad request of its caller.</summary>
    public async Task<System.Text.Json.JsonElement> CallAsync(string action, object? payload, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var request = new BrowserRpcRequest(Guid.NewGuid().ToString("N"), action, payload);
            await _process.StandardInput.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(request, JsonOptions).AsMemory(), ct).ConfigureAwait(false);
            await _process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
            // A null line means stdout has closed.
            var line = await _process.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"{ProgramName} ended.");
            using var document = System.Text.Json.JsonDocument.Parse(line);
            var response = document.RootElement;
            // Each call uses a fresh 32-hex-digit id, so a response carrying any other id is
            // refused.
            if (!response.TryGetProperty("id", out var id) || id.GetString() != request.Id)
                throw new InvalidOperationException($"{ProgramName} answered another request.");
            // Anything other than a JSON true for ok fails, carrying the error string, or
            // browser_action_failed if that string is absent or null.
            if (!response.TryGetProperty("ok", out var ok) || ok.ValueKind != System.Text.Json.JsonValueKind.True)
                throw new Http.LocalHttpBadRequestException(response.TryGetProperty("error", out var error) ? error.GetString() ?? "browser_action_failed" : "browser_action_failed");
            // The result is cloned because the document is disposed on return, and a missing
            // result yields a default element of kind Undefined.
            return response.TryGetProperty("result", out var result) ? result.Clone() : default;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            _process.StandardInput.Close();
            // Stdin is closed first, and if the worker has not exited within two seconds, it and
            // its child processes are killed.
            if (!_process.WaitForExit(2000)) _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
        // An InvalidOperationException from the steps above is swallowed, so the process and the
        // semaphore are still disposed.
        _process.Dispose();
        _gate.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
