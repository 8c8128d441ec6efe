/*
 * Reports whether a daemon is running by combining its state file, a process-liveness check and
 * HTTP probes of its control plane on localhost. InspectAsync reads and parses the state file. No
 * usable state yields NotRunning, and a missing or dead pid yields Stale. Otherwise it pings the
 * recorded port with the stored bearer token and, if the ping succeeds, lists sessions. Probe
 * failures become result values rather than exceptions, and each request is capped at two seconds.
 * The liveness check can be replaced through the constructor.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Daemon.Configuration;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Hosting;

public sealed class DaemonStatusInspector
{
    /// <summary>
    /// Applied per request through a linked token, so the ping and the list each get up to two
    /// seconds, and the caller's token can end them sooner.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    private readonly DramenexPaths _paths;
    private readonly HttpClient _http;
    /// <summary>
    /// Takes a pid and returns true when that process is alive; defaults to
    /// DefaultIsProcessRunning.
    /// </summary>
    private readonly Func<int, bool> _isProcessRunning;
    private readonly ILogger<DaemonStatusInspector>? _logger;

    public DaemonStatusInspector(
        DramenexPaths paths,
        HttpClient http,
        ILogger<DaemonStatusInspector>? logger = null,
        Func<int, bool>? isProcessRunning = null)
    {
        _paths = paths;
        _http = http;
        _logger = logger;
        _isProcessRunning = isProcessRunning ?? DefaultIsProcessRunning;
    }

    public async Task<DaemonStatus> InspectAsync(CancellationToken ct = default)
    {
        var stateFile = _paths.DaemonStateFile;
        DaemonStateRecord? state = null;
        string? readError = null;

        // A missing file leaves state null, giving NotRunning with no error.
        if (File.Exists(stateFile))
        {
            try
            {
                var json = await File.ReadAllTextAsync(stateFile, ct).ConfigureAwait(false);
                state = ParseStateJson(json);
            }
            catch (Exception e)
            {
                // ParseStateJson handles bad JSON itself, so this mostly catches read failures or
                // cancellation; the message is reported alongside NotRunning.
                readError = e.Message;
                _logger?.LogDebug(e, "Failed to read {Path}.", stateFile);
            }
        }

        if (state is null)
        {
            return new DaemonStatus(DaemonStatusKind.NotRunning, stateFile, null, readError, null, null);
        }

        // A pid of 0 means the field was absent or not an integer.
        if (state.Pid <= 0 || !_isProcessRunning(state.Pid))
        {
            return new DaemonStatus(DaemonStatusKind.Stale, stateFile, state, null, null, null);
        }

        ControlPlaneSessions? sessions = null;
        ControlPlaneProbe ping;
        try
        {
            // Sessions are listed only after a successful ping; a failed list leaves sessions null
            // while the status is still Running.
            ping = await PingAsync(state.HttpPort, state.ControlServerBearerToken, ct).ConfigureAwait(false);
            if (ping.Reachable)
            {
                sessions = await ListSessionsAsync(state.HttpPort, state.ControlServerBearerToken, ct).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // Any other exception from probing counts as unreachable.
            ping = new ControlPlaneProbe(false, e.Message);
        }

        // Running requires both a live pid and an OK ping; a live pid whose control plane does not
        // answer is Stale.
        return new DaemonStatus(
            ping.Reachable ? DaemonStatusKind.Running : DaemonStatusKind.Stale,
            stateFile,
            state,
            null,
            ping,
            sessions);
    }

    /// <summary>
    /// Returns null for blank text, invalid JSON or a non-object root; missing or mistyped fields
    /// default to 0 or null. Example: {"pid":"12"} gives Pid 0 because a string is not an int, and
    /// the status becomes Stale.
    /// </summary>
    internal static DaemonStateRecord? ParseStateJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The token is read by hand because the record property is marked JsonIgnore, which
            // leaves it out when the record is serialized.
            return new DaemonStateRecord(
                root.TryGetProperty("pid", out var pidEl) && pidEl.TryGetInt32(out var pid) ? pid : 0,
                root.TryGetProperty("httpPort", out var portEl) && portEl.TryGetInt32(out var port) ? port : 0,
                root.TryGetProperty("controlServerBearerToken", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String ? tokenEl.GetString() : null,
                root.TryGetProperty("startTime", out var startEl) && startEl.ValueKind == JsonValueKind.String ? startEl.GetString() : null,
                root.TryGetProperty("startedWithCliVersion", out var versionEl) && versionEl.ValueKind == JsonValueKind.String ? versionEl.GetString() : null,
                root.TryGetProperty("screenUrl", out var screenEl) && screenEl.ValueKind == JsonValueKind.String ? screenEl.GetString() : null
            );
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<ControlPlaneProbe> PingAsync(int port, string? bearerToken, CancellationToken ct)
    {
        // Port 0, from an absent or invalid httpPort, returns without sending a request.
        if (port <= 0)
        {
            return new ControlPlaneProbe(false, "no control port");
        }

        try
        {
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(ProbeTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/ping")
            {
                Content = JsonContent.Create(new object()),
            };
            AddBearer(request, bearerToken);
            using var response = await _http.SendAsync(request, probeCts.Token).ConfigureAwait(false);
            // Only 200 counts as reachable; for example, a 401 gives the reason "http-401".
            return response.StatusCode == HttpStatusCode.OK
                ? new ControlPlaneProbe(true, "pong")
                : new ControlPlaneProbe(false, $"http-{(int)response.StatusCode}");
        }
        catch (Exception e) when (e is
                                      HttpRequestException
                                      or TaskCanceledException
                                      or OperationCanceledException)
        {
            // TaskCanceledException, from the two-second limit or from the caller's token, is
            // reported as "timeout".
            return new ControlPlaneProbe(false, e is TaskCanceledException ? "timeout" : e.Message);
        }
    }

    private async Task<ControlPlaneSessions?> ListSessionsAsync(int port, string? bearerToken, CancellationToken ct)
    {
        try
        {
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(ProbeTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/list")
            {
                Content = JsonContent.Create(new object()),
            };
            AddBearer(request, bearerToken);
            using var response = await _http.SendAsync(request, probeCts.Token).ConfigureAwait(false);
            // A non-success status returns null, and so does any exception below, so a failed
            // listing never changes the status.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var body = await response.Content.ReadAsStringAsync(probeCts.Token).ConfigureAwait(false);
            return ParseSessionsResponse(body);
        }
        catch
        {
            return null;
        }
    }

    private static void AddBearer(HttpRequestMessage request, string? bearerToken)
    {
        // A null or blank token sends no Authorization header.
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer",
                bearerToken);
        }
    }

    internal static ControlPlaneSessions? ParseSessionsResponse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing or non-array "children" field gives an empty result, whereas an
            // unparseable body gives null.
            if (!root.TryGetProperty("children", out var children) || children.ValueKind != JsonValueKind.Array)
            {
                return new ControlPlaneSessions(0, Array.Empty<SessionSummary>());
            }

            var summaries = new List<SessionSummary>(children.GetArrayLength());
            foreach (var child in children.EnumerateArray())
            {
                var flavor = child.TryGetProperty("flavor", out var flavorEl) && flavorEl.ValueKind == JsonValueKind.String
                    ? flavorEl.GetString()
                    : null;
                var id = child.TryGetProperty("dramenexSessionId", out var idEl) && idEl.ValueKind == JsonValueKind.String
                    ? idEl.GetString()
                    : null;
                var pid = child.TryGetProperty("pid", out var pidEl) && pidEl.TryGetInt32(out var p) ? p : 0;
                var by = child.TryGetProperty("startedBy", out var byEl) && byEl.ValueKind == JsonValueKind.String
                    ? byEl.GetString()
                    : null;
                // A missing flavor becomes "?" and a missing pid becomes 0, so every array element
                // yields one summary and Count equals Items.Count.
                summaries.Add(new SessionSummary(flavor ?? "?", id, pid, by));
            }

            return new ControlPlaneSessions(summaries.Count, summaries);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An unknown pid throws ArgumentException; that case and any other failure read as not
    /// running.
    /// </summary>
    private static bool DefaultIsProcessRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// The JSON property names match the keys that ParseStateJson reads, and the token is excluded when
/// the record is serialized.
/// </summary>
public sealed record DaemonStateRecord(
    [property: JsonPropertyName("pid")]
    int Pid,

    [property: JsonPropertyName("httpPort")]
    int HttpPort,

    [property: JsonIgnore]
    string? ControlServerBearerToken,

    [property: JsonPropertyName("startTime")]
    string? StartTimeIso,

    [property: JsonPropertyName("startedWithCliVersion")]
    string? StartedWithCliVersion,

    [property: JsonPropertyName("screenUrl")]
    string? ScreenUrl
);

public sealed record ControlPlaneProbe(
    bool Reachable,
    string Reason
);

public sealed record SessionSummary(
    string Flavor,
    string? SessionId,
    int Pid,
    string? StartedBy
);

public sealed record ControlPlaneSessions(
    int Count,
    IReadOnlyList<SessionSummary> Items
);
