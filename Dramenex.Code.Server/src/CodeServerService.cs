/*
 * Lists the Google Cloud projects that a Gemini OAuth token can use. It reads the access token
 * from the OAuth JSON and pages through a Resource Manager search for active projects. It then
 * probes the Gemini models endpoint once per project, billed to that project through the
 * x-goog-user-project header, with at most six probes in flight. Only projects whose probe
 * succeeds are returned, sorted. The two records at the end carry data for a Git connect request
 * and its result.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed class GeminiOAuthProjectDiscovery
{
    private const string GeminiModelsUrl = "https://generativelanguage.googleapis.com/v1/models?pageSize=1";
    private readonly HttpClient _http;

    public GeminiOAuthProjectDiscovery(HttpClient http)
    {
        _http = http;
    }

    public async Task<IReadOnlyList<GeminiCloudProject>> DiscoverAsync(
        string oauthJson,
        CancellationToken cancellationToken)
    {
        var accessToken = ReadAccessToken(oauthJson);
        var candidates = await SearchProjectsAsync(accessToken, cancellationToken).ConfigureAwait(false);
        // Caps concurrent probes at six. The semaphore is disposed only after Task.WhenAll has
        // awaited every probe.
        using var concurrency = new SemaphoreSlim(6);
        var results = await Task.WhenAll(candidates.Select(async project =>
        {
            // If cancellation fires here, the wait throws before the try block, so Release never
            // runs for a slot that was not taken.
            await concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, GeminiModelsUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.TryAddWithoutValidation("x-goog-user-project", project.ProjectId);
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // A non-success status drops the project quietly. An exception from SendAsync
                // instead faults Task.WhenAll and the whole discovery.
                return response.IsSuccessStatusCode ? project : null;
            }
            finally
            {
                concurrency.Release();
            }
        })).ConfigureAwait(false);
        // Sorts by display name ignoring case, then by project id, so two projects both named
        // "Demo" keep a fixed order.
        return results
            .Where(project => project is not null)
            .Select(project => project!)
            .OrderBy(project => project.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(project => project.ProjectId, StringComparer.Ordinal)
            .ToArray();
    }

    private async Task<IReadOnlyList<GeminiCloudProject>> SearchProjectsAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        const string baseUrl = "https://cloudresourcemanager.googleapis.com/v3/projects:search"
            + "?pageSize=100&query=state%3AACTIVE";
        // Keyed by project id, so a project seen on two pages is kept once, and the later entry
        // wins.
        var projects = new Dictionary<string, GeminiCloudProject>(StringComparer.Ordinal);
        string? pageToken = null;
        do
        {
            var requestUrl = baseUrl;
            // The first request carries no pageToken. Later requests carry the escaped token from
            // the previous page.
            if (!string.IsNullOrWhiteSpace(pageToken))
                requestUrl += "&pageToken=" + Uri.EscapeDataString(pageToken);
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The body is read first, but only the numeric status code goes into the error.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Google Cloud project discovery failed ({(int)response.StatusCode}).");
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty("projects", out var projectElements)
                && projectElements.ValueKind == JsonValueKind.Array)
            {
                foreach (var project in projectElements.EnumerateArray())
                {
                    var projectId = ReadString(project, "projectId")?.Trim();
                    var state = ReadString(project, "state");
                    if (string.IsNullOrWhiteSpace(projectId))
                        continue;
                    // The query already asks for ACTIVE projects; this check also drops entries
                    // whose state is missing or not a string.
                    if (!string.Equals(state, "ACTIVE", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A blank or missing display name falls back to the id, so "  " becomes the
                    // projectId.
                    var displayName = ReadString(project, "displayName")?.Trim();
                    projects[projectId] = new GeminiCloudProject(
                        projectId,
                        string.IsNullOrWhiteSpace(displayName) ? projectId : displayName);
                }
            }
            // The loop ends when nextPageToken is absent, not a string, or blank.
            pageToken = ReadString(root, "nextPageToken");
        }
        while (!string.IsNullOrWhiteSpace(pageToken));
        return projects.Values.ToArray();
    }

    private static string ReadAccessToken(string oauthJson)
    {
        using var document = JsonDocument.Parse(oauthJson);
        // Surrounding whitespace is trimmed, and a token that is only whitespace counts as
        // missing.
        var token = ReadString(document.RootElement, "access_token")?.Trim();
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Google OAuth did not return an access token.");
        return token;
    }

    private static string? ReadString(JsonElement element, string property)
    {
        // A missing property or a non-string value such as 5 or null gives null rather than
        // throwing.
        if (!element.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }
}

/// <summary>
/// The optional members default to null, so only MethodId is required.
/// </summary>
internal sealed record GitConnectRequest(
    string MethodId,
    string? InstanceUrl = null,
    IReadOnlyDictionary<string, string>? Credentials = null,
    string? Label = null);

/// <summary>
/// Only Kind is required; every other member defaults to null.
/// </summary>
internal sealed record GitConnectResult(
    string Kind,
    string? AccountId = null,
    string? FlowId = null,
    string? AuthorizeUrl = null,
    long? ExpiresAt = null,
    string? Code = null,
    string? Message = null);
