/*
 * Produces a JSON evidence record of the machine's readiness. The daemon's loopback port and
 * bearer token are read from its state file; its /health endpoint is probed, and /capabilities is
 * probed only if health succeeded. The server health endpoint is probed separately. These results,
 * together with stored credentials and settings, go to MachineEvidenceBuilder, and the exit code
 * is 0 only when the evidence is Ready. Capability availability has three states: null means
 * unknown, false means checked and insufficient, true means every launch capability is available.
 */
using System.CommandLine;
using System.Text.Json;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dramenex.Cmd.Commands;

internal static class EvidenceCommand
{
    /// <summary>
    /// All five ids must be reported as available for the capability check to return true.
    /// </summary>
    private static readonly string[] LaunchCapabilities =
    { "session.spawn", "session.run", "session.abort", "command.run", "filesystem.list" };

    public static Command Build()
    {
        var cmd = new Command(
            "evidence",
            "Capture credential-safe machine-side live-smoke evidence (JSON).");
        cmd.SetAction(async (_, ct) =>
        {
            using var host = HostSetup.Create().Build();
            var creds = host.Services.GetRequiredService<CredentialsStore>();
            var settings = host.Services.GetRequiredService<SettingsStore>();
            var options = host.Services.GetRequiredService<IOptions<DramenexOptions>>().Value;

            Credentials? credential = await creds.ReadAsync(ct).ConfigureAwait(false);
            Settings state = await settings.ReadAsync(ct).ConfigureAwait(false);

            // The running daemon's loopback port and bearer are those its state file records; with
            // no state file the daemon is offline and nothing is probed.
            var (daemonPort, daemonBearer) = ReadDaemonLoopbackApi(host.Services.GetRequiredService<DramenexPaths>().DaemonStateFile);
            string daemonApiBase = $"http://127.0.0.1:{daemonPort}";
            // A port of 0 from the state reader short-circuits, so no request is sent when the
            // daemon looks offline.
            bool daemonReachable = daemonPort > 0 && await ProbeOkAsync(daemonApiBase + "/health", daemonBearer, ct).ConfigureAwait(false);
            // Capabilities stay null, not false, when the daemon itself could not be reached.
            bool? capabilitiesAvailable = daemonReachable
                ? await ProbeCapabilitiesAsync(daemonApiBase + "/capabilities", daemonBearer, ct).ConfigureAwait(false)
                : null;

            // The server probe uses EffectiveServerUrl and sends no bearer token.
            bool serverReachable = await ProbeOkAsync(
                options.EffectiveServerUrl.TrimEnd('/') + "/v1/system/health", null, ct).ConfigureAwait(false);

            MachineEvidence evidence = MachineEvidenceBuilder.Build(new MachineEvidenceInputs
            {
                DaemonReachable = daemonReachable,
                Authenticated = credential is not null,
                MachineRegistered = !string.IsNullOrWhiteSpace(state.MachineId),
                MachineIdConfirmedByServer = state.MachineIdConfirmedByServer,
                ServerReachable = serverReachable,
                CapabilitiesAvailable = capabilitiesAvailable,
            });
            // Default serializer options apply no naming policy, so properties keep their declared
            // names.
            Console.WriteLine(JsonSerializer.Serialize(
                evidence, new JsonSerializerOptions { WriteIndented = true }));
            return evidence.Ready ? 0 : 1;
        });
        return cmd;
    }

    /// <summary>
    /// A missing, unreadable or malformed state file yields port 0.
    /// </summary>
    private static (int Port, string? Bearer) ReadDaemonLoopbackApi(string stateFile)
    {
        try
        {
            // A missing file makes ReadAllText throw and malformed JSON makes Parse throw; both
            // are caught below. A port that is not an integer becomes 0 while a string bearer is
            // still returned.
            using var doc = JsonDocument.Parse(File.ReadAllText(stateFile));
            var root = doc.RootElement;
            return (
                root.TryGetProperty("daemonLoopbackApiPort", out var port) && port.TryGetInt32(out var value) ? value : 0,
                root.TryGetProperty("daemonLoopbackApiBearerToken", out var token) && token.ValueKind == JsonValueKind.String ? token.GetString() : null);
        }
        catch
        {
            return (0, null);
        }
    }

    private static HttpRequestMessage Get(string url, string? bearer)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A null, empty or whitespace-only bearer sends no Authorization header.
        if (!string.IsNullOrWhiteSpace(bearer)) request.Headers.Authorization = new("Bearer", bearer);
        return request;
    }

    /// <summary>
    /// Only a 2xx response returns true; any exception, including timeout or cancellation, returns
    /// false.
    /// </summary>
    private static async Task<bool> ProbeOkAsync(string url, string? bearer, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var request = Get(url, bearer);
            using var resp = await http.SendAsync(request, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<bool?> ProbeCapabilitiesAsync(string url, string? bearer, CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var request = Get(url, bearer);
            using var resp = await http.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status is a definite false, unlike a parse failure, which gives null.
            if (!resp.IsSuccessStatusCode)
                return false;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            System.Text.Json.JsonElement root = doc.RootElement;
            // A version that is not a JSON string makes GetString throw, which is caught and
            // turns the result into null.
            if (!root.TryGetProperty("version", out var version) || version.GetString() != "dramenex.machine.v1")
                return false;
            var available = new HashSet<string>(StringComparer.Ordinal);
            // A missing or non-array capabilities member leaves the set empty, so the check below
            // returns false.
            if (root.TryGetProperty("capabilities", out var capabilities)
                && capabilities.ValueKind == JsonValueKind.Array)
            {
                foreach (var capability in capabilities.EnumerateArray())
                {
                    // An entry counts only if "available" is the JSON literal true. An entry that
                    // is not an object makes TryGetProperty throw, and a non-string id makes
                    // GetString throw; both lead to null.
                    if (capability.TryGetProperty("id", out var id)
                        && capability.TryGetProperty("available", out var isAvailable)
                        && isAvailable.ValueKind == JsonValueKind.True
                        && id.GetString() is { } capabilityId)
                    {
                        available.Add(capabilityId);
                    }
                }
            }
            // For example, a response listing every launch capability except "filesystem.list" as
            // available returns false.
            return LaunchCapabilities.All(available.Contains);
        }
        catch
        {
            // Unparsable bodies, timeouts and wrongly typed members all end here, so the result is
            // the same unknown state as an unreachable daemon.
            return null;
        }
    }
}
