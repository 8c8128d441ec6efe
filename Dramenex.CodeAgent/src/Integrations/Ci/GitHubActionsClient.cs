/*
 * Calls the GitHub Actions REST API to read workflow runs, their jobs and job logs, and to request
 * cancellation or a rerun of failed jobs. Each public method builds an authenticated request
 * through Build, with the repository normalised by Repo. The request is then sent through
 * SendJsonAsync or SendNoContentAsync, or, for logs, read as a stream. A non-success response
 * becomes a CiRunOperationException that carries only the HTTP status code. Logs are read up to a
 * fixed size and unpacked when the response is a zip archive.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Net.Http.Headers;

namespace Dramenex.CodeAgent.Integrations.Ci;

public sealed class GitHubActionsClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _token;
    public GitHubActionsClient(string baseUrl, string token, HttpClient? http = null)
    {
        // The trailing slash is trimmed because every path begins with "/". When no HttpClient is
        // passed in, a private one with a 30-second timeout is created.
        _baseUrl = baseUrl.TrimEnd('/'); _token = token; _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }
    public async Task<IReadOnlyList<GitHubWorkflowRun>> ListRunsAsync(string repository, string? branch, int limit, CancellationToken ct)
    {
        // The page size is clamped to 1..50, so a limit of 200 requests 50 runs and a limit of 0
        // requests 1; only the first page is read.
        var query = $"?per_page={Math.Clamp(limit, 1, 50)}";
        if (!string.IsNullOrWhiteSpace(branch)) query += "&branch=" + Uri.EscapeDataString(branch);
        var response = await SendJsonAsync(Build(HttpMethod.Get, $"/repos/{Repo(repository)}/actions/runs{query}"), ct).ConfigureAwait(false);
        // A response without a workflow_runs array yields an empty list instead of an error.
        return response.TryGetProperty("workflow_runs", out var runs) && runs.ValueKind == JsonValueKind.Array ? [.. runs.EnumerateArray().Select(item => JsonSerializer.Deserialize<GitHubWorkflowRun>(item, Json)!)] : [];
    }
    public async Task<GitHubWorkflowRun> GetRunAsync(string repository, long runId, CancellationToken ct)
        => JsonSerializer.Deserialize<GitHubWorkflowRun>(await SendJsonAsync(Build(HttpMethod.Get, $"/repos/{Repo(repository)}/actions/runs/{runId}"), ct).ConfigureAwait(false), Json)!;
    public async Task<IReadOnlyList<GitHubWorkflowJob>> GetJobsAsync(string repository, long runId, CancellationToken ct)
    {
        // Only the first page, of up to 100 jobs, is requested.
        var response = await SendJsonAsync(Build(HttpMethod.Get, $"/repos/{Repo(repository)}/actions/runs/{runId}/jobs?per_page=100"), ct).ConfigureAwait(false);
        return response.TryGetProperty("jobs", out var jobs) && jobs.ValueKind == JsonValueKind.Array ? [.. jobs.EnumerateArray().Select(item => JsonSerializer.Deserialize<GitHubWorkflowJob>(item, Json)!)] : [];
    }
    public Task CancelRunAsync(string repository, long runId, CancellationToken ct) => SendNoContentAsync(Build(HttpMethod.Post, $"/repos/{Repo(repository)}/actions/runs/{runId}/cancel"), ct);
    public Task RetryFailedJobsAsync(string repository, long runId, CancellationToken ct) => SendNoContentAsync(Build(HttpMethod.Post, $"/repos/{Repo(repository)}/actions/runs/{runId}/rerun-failed-jobs"), ct);
    public async Task<string> GetJobLogAsync(string repository, long jobId, CancellationToken ct)
    {
        using var request = Build(HttpMethod.Get, $"/repos/{Repo(repository)}/actions/jobs/{jobId}/logs");
        // ResponseHeadersRead leaves the body unbuffered, so ReadBoundedLogAsync can stop reading
        // once it reaches its limit.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new CiRunOperationException("logs_unavailable", $"GitHub Actions logs are unavailable (HTTP {(int)response.StatusCode}).");
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await ReadBoundedLogAsync(stream, ct).ConfigureAwait(false);
    }
    private HttpRequestMessage Build(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, _baseUrl + path);
        // Every request carries the bearer token, the GitHub JSON media type, a pinned API version
        // header and a user agent.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        request.Headers.TryAddWithoutValidation("X-GitHub-Api-Version", "2022-11-28");
        request.Headers.UserAgent.ParseAdd("Dramenex-CI-Runs/1.0");
        return request;
    }
    private async Task<JsonElement> SendJsonAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using (request) using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new CiRunOperationException("provider_request_failed", $"GitHub Actions request failed with HTTP {(int)response.StatusCode}.");
            // An empty or whitespace body yields a default JsonElement instead of a parse error.
            return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<JsonElement>(body, Json);
        }
    }
    private async Task SendNoContentAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using (request) using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
        {
            if (!response.IsSuccessStatusCode) throw new CiRunOperationException("provider_request_failed", $"GitHub Actions request failed with HTTP {(int)response.StatusCode}.");
        }
    }
    private static string Repo(string repository)
    {
        // Surrounding spaces and slashes are dropped, so " /octo/repo/ " becomes octo/repo, while
        // "a/b/c" or a lone name throws invalid_repository. Each part is escaped separately so
        // that the separating slash is kept.
        var parts = repository.Trim().Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) throw new CiRunOperationException("invalid_repository", "GitHub repositories must use owner/name format.");
        return Uri.EscapeDataString(parts[0]) + "/" + Uri.EscapeDataString(parts[1]);
    }
    private static async Task<string> ReadBoundedLogAsync(Stream stream, CancellationToken ct)
    {
        const int maxBytes = 256 * 1024;
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (buffer.Length < maxBytes)
        {
            // Each read asks for no more than the bytes left under the 256 KiB cap, so the buffer
            // never exceeds the cap and later output is ignored. For example, with 258048 bytes
            // buffered, the next read asks for 4096.
            var read = await stream.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, maxBytes - buffer.Length)), ct).ConfigureAwait(false);
            if (read == 0) break;
            buffer.Write(chunk, 0, read);
        }
        var bytes = buffer.ToArray();
        // Log downloads may be zip archives, which start with the bytes "PK"; anything else is
        // decoded as UTF-8 text.
        if (bytes.Length >= 4 && bytes[0] == 'P' && bytes[1] == 'K')
        {
            try
            {
                using var archiveStream = new MemoryStream(bytes, writable: false);
                using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false);
                var text = new StringBuilder();
                // At most 20 entries are read, and their combined text is capped at the same
                // 262144 count, counted here in characters.
                foreach (var entry in archive.Entries.Take(20))
                {
                    await using var entryStream = entry.Open();
                    using var reader = new StreamReader(entryStream, Encoding.UTF8);
                    var remaining = Math.Max(0, maxBytes - text.Length);
                    // When nothing remains under the cap, the loop ends without reading this
                    // entry.
                    if (remaining == 0) break;
                    var chars = new char[Math.Min(8192, remaining)]; int count;
                    while (remaining > 0 && (count = await reader.ReadAsync(chars.AsMemory(0, Math.Min(chars.Length, remaining)), ct).ConfigureAwait(false)) > 0)
                    { text.Append(chars, 0, count); remaining -= count; }
                }
                return text.ToString();
            }
            catch (InvalidDataException)
            {
                // A corrupt archive is reported as logs_unavailable, which the adapter catches so
                // that the job keeps a null excerpt.
                throw new CiRunOperationException("logs_unavailable", "GitHub Actions returned an unreadable log archive.");
            }
        }
        return Encoding.UTF8.GetString(bytes);
    }
}
