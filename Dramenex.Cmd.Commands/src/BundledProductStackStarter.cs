using Dramenex.Installation.Products;

namespace Dramenex.Cmd.Commands;

/// <summary>
/// Tells whether a Dramenex cell answers at a server URL: its /v1/system/health reports
/// service "dramenex-cell". No answer within the timeout is NoAnswer; any other answer (another
/// program, or a Dramenex server that is not a cell) is Foreign.
/// </summary>
internal static class BundledProductStackStarter
{
    public static readonly TimeSpan DefaultProbeTimeout = TimeSpan.FromSeconds(3);

    public static async Task<CellHealthProbeResult> ProbeHealthyAsync(string serverUrl, TimeSpan timeout, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = timeout };
        string body;
        try
        {
            using var response = await http.GetAsync(serverUrl.TrimEnd('/') + "/v1/system/health", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return CellHealthProbeResult.Foreign;
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return CellHealthProbeResult.NoAnswer;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            var root = document.RootElement;
            return root.ValueKind == System.Text.Json.JsonValueKind.Object
                   && root.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True
                   && root.TryGetProperty("service", out var service) && service.ValueKind == System.Text.Json.JsonValueKind.String
                   && service.GetString() == "dramenex-cell"
                ? CellHealthProbeResult.DramenexHealthy
                : CellHealthProbeResult.Foreign;
        }
        catch (System.Text.Json.JsonException)
        {
            return CellHealthProbeResult.Foreign;
        }
    }
}
