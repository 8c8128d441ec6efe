using System.Net;
using System.Text;
using System.Text.Json;
using Dramenex.Roaming;

namespace Dramenex.Code.Server;

/// <summary>
/// Dropbox API v2 backend for the signed-in user's Dropbox. Every key lives under the "Dramenex"
/// folder; an object's rev is its etag. Dropbox answers a missing path with 409.
/// </summary>
internal sealed class DropboxStorageProviderBackend : CloudStorageProviderBackendBase
{
    private const string ApiRoot = "https://api.dropboxapi.com/2";
    private const string ContentRoot = "https://content.dropboxapi.com/2";
    private readonly HttpClient http;

    public DropboxStorageProviderBackend(string providerId, StorageOAuthTokenSource tokens, HttpClient http)
        : base(providerId, tokens) => this.http = http;

    public override async Task PutObjectAsync(string key, Stream content, StoragePutOptions options, CancellationToken ct)
    {
        // With an etag the upload only replaces that rev; a newer rev comes back as a conflict.
        object mode = string.IsNullOrWhiteSpace(options?.IfMatchEtag) ? "overwrite" : new Dictionary<string, string> { [".tag"] = "update", ["update"] = options.IfMatchEtag };
        using var response = await SendWithRetryAsync(http, async token =>
        {
            if (content.CanSeek) content.Position = 0;
            var request = new HttpRequestMessage(HttpMethod.Post, ContentRoot + "/files/upload");
            await AuthorizeAsync(request, token).ConfigureAwait(false);
            request.Headers.TryAddWithoutValidation("Dropbox-API-Arg", ApiArg(new { path = DropboxPath(key), mode, mute = true }));
            request.Content = new StreamContent(content);
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            return request;
        }, ct, retryTransient: false).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Dropbox upload", ct).ConfigureAwait(false);
    }

    public override async Task<Stream?> GetObjectAsync(string key, CancellationToken ct)
    {
        var response = await SendWithRetryAsync(http, async token =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ContentRoot + "/files/download");
            await AuthorizeAsync(request, token).ConfigureAwait(false);
            request.Headers.TryAddWithoutValidation("Dropbox-API-Arg", ApiArg(new { path = DropboxPath(key) }));
            return request;
        }, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            response.Dispose();
            return null;
        }
        return await ReadResponseStreamOrNullAsync(response, ct).ConfigureAwait(false);
    }

    public override async Task<IReadOnlyList<StorageObjectInfo>> ListObjectsAsync(string prefix, CancellationToken ct)
        => (await ListObjectsPageAsync(prefix, null, ct).ConfigureAwait(false)).Items;

    /// <summary>A cursor is Dropbox's list_folder cursor; a missing folder lists as empty.</summary>
    public override async Task<StorageListPage> ListObjectsPageAsync(string prefix, string? cursor, CancellationToken ct)
    {
        var folder = NormalizeKey(prefix ?? string.Empty);
        using var response = await PostJsonAsync(
            string.IsNullOrWhiteSpace(cursor) ? "/files/list_folder" : "/files/list_folder/continue",
            string.IsNullOrWhiteSpace(cursor) ? new { path = DropboxPath(prefix ?? string.Empty), limit = 200 } : new { cursor },
            ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Conflict && string.IsNullOrWhiteSpace(cursor))
            return new(Array.Empty<StorageObjectInfo>(), null);
        await EnsureSuccessAsync(response, "Dropbox list", ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var items = new List<StorageObjectInfo>();
        if (document.RootElement.TryGetProperty("entries", out var entries) && entries.ValueKind == JsonValueKind.Array)
            foreach (var entry in entries.EnumerateArray())
            {
                if (TryGetString(entry, ".tag") != "file" || TryGetString(entry, "name") is not { Length: > 0 } name) continue;
                long? size = entry.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : null;
                DateTimeOffset? updated = DateTimeOffset.TryParse(TryGetString(entry, "server_modified"), out var parsed) ? parsed : null;
                items.Add(new((folder + "/" + name).Trim('/'), size, null, updated, TryGetString(entry, "rev")));
            }
        var more = document.RootElement.TryGetProperty("has_more", out var hasMore) && hasMore.ValueKind == JsonValueKind.True;
        return new(items, more ? TryGetString(document.RootElement, "cursor") : null);
    }

    /// <summary>Deleting an object that is already gone counts as success.</summary>
    public override async Task DeleteObjectAsync(string key, CancellationToken ct)
    {
        using var response = await PostJsonAsync("/files/delete_v2", new { path = DropboxPath(key) }, ct, retryTransient: false).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Conflict)
            await EnsureSuccessAsync(response, "Dropbox delete", ct).ConfigureAwait(false);
    }

    /// <summary>Dropbox temporary links live four hours; a shorter requested lifetime is reported as asked.</summary>
    public override async Task<PublicUrlResult> CreatePublicUrlAsync(PublicUrlRequest request, CancellationToken ct)
    {
        using var response = await PostJsonAsync("/files/get_temporary_link", new { path = DropboxPath(request.Key) }, ct, retryTransient: false).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Dropbox public URL lookup", ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        if (Uri.TryCreate(TryGetString(document.RootElement, "link"), UriKind.Absolute, out var uri))
        {
            var lifetime = request.Ttl is { } ttl && ttl < TimeSpan.FromHours(4) ? ttl : TimeSpan.FromHours(4);
            return new PublicUrlResult(uri, DateTimeOffset.UtcNow.Add(lifetime), request.ContentType);
        }
        throw new InvalidOperationException("Dropbox did not return a temporary link for the file.");
    }

    private Task<HttpResponseMessage> PostJsonAsync(string path, object body, CancellationToken ct, bool retryTransient = true)
        => SendWithRetryAsync(http, async token =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ApiRoot + path);
            await AuthorizeAsync(request, token).ConfigureAwait(false);
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            return request;
        }, ct, retryTransient);

    private static string DropboxPath(string key) => "/" + FullKey(key).TrimEnd('/');

    /// <summary>The Dropbox-API-Arg header carries JSON with every non-ASCII character escaped.</summary>
    private static string ApiArg(object value)
    {
        var json = JsonSerializer.Serialize(value);
        var builder = new StringBuilder(json.Length);
        foreach (var character in json)
            builder.Append(character > 0x7E ? $"\\u{(int)character:x4}" : character.ToString());
        return builder.ToString();
    }

    private static string? TryGetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
