/*
 * Maps the base class's object operations onto Microsoft Graph drive items addressed by path,
 * after the keys are passed through FullKey and percent-encoded. Each request is built and
 * authorized inside the retry callback, so every attempt gets a fresh message and token. Uploads,
 * deletes and public URL lookups turn transient retries off, while downloads and listings keep
 * them on. Listings are paged by Graph's nextLink, which becomes the page cursor.
 */
using System.Text.Json;
using Dramenex.Roaming;

namespace Dramenex.Code.Server;

/// <summary>
/// Microsoft Graph backend for the signed-in user's drive. Every key lives under the "Dramenex"
/// folder of the drive root.
/// </summary>
internal sealed class OneDriveStorageProviderBackend : CloudStorageProviderBackendBase
{
    /// <summary>
    /// Supplied by the caller and never disposed by this class.
    /// </summary>
    private readonly HttpClient http;
    private const string GraphRoot = "https://graph.microsoft.com/v1.0";

    public OneDriveStorageProviderBackend(string providerId, StorageOAuthTokenSource tokens, HttpClient http)
        : base(providerId, tokens) => this.http = http;
    /// <summary>
    /// Wraps a fixed access token in a static token source.
    /// </summary>
    public OneDriveStorageProviderBackend(string providerId, string accessToken, HttpClient http)
        : this(providerId, StorageOAuthTokenSource.Static(accessToken), http) { }

    public override async Task PutObjectAsync(string key, Stream content, StoragePutOptions options, CancellationToken ct)
    {
        // Rewinds seekable content before sending. Non-seekable content is sent from its current
        // position, and since retries are off for uploads the callback runs only once.
        if (content.CanSeek) content.Position = 0;
        using var response = await SendWithRetryAsync(http, async token =>
        {
            if (content.CanSeek) content.Position = 0;
            var request = new HttpRequestMessage(HttpMethod.Put, GraphItemContentUrl(key));
            await AuthorizeAsync(request, token).ConfigureAwait(false);
            request.Content = new StreamContent(content);
            // A null options or content type falls back to octet-stream.
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(options?.ContentType ?? "application/octet-stream");
            // Makes the upload conditional; a 412 reply is mapped to Conflict by ThrowFailedAsync.
            if (!string.IsNullOrWhiteSpace(options?.IfMatchEtag)) request.Headers.TryAddWithoutValidation("If-Match", options.IfMatchEtag);
            return request;
        }, ct, retryTransient: false).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "OneDrive upload", ct).ConfigureAwait(false);
    }

    public override async Task<Stream?> GetObjectAsync(string key, CancellationToken ct)
    {
        // No using here: ReadResponseStreamOrNullAsync takes ownership of the response.
        var response = await SendWithRetryAsync(http, async token =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, GraphItemContentUrl(key));
            await AuthorizeAsync(request, token).ConfigureAwait(false);
            return request;
        }, ct).ConfigureAwait(false);
        return await ReadResponseStreamOrNullAsync(response, ct).ConfigureAwait(false);
    }

    public override async Task<IReadOnlyList<StorageObjectInfo>> ListObjectsAsync(string prefix, CancellationToken ct)
    {
        // Returns only the first page, at most 200 items because of $top=200, and drops the
        // cursor.
        var page = await ListObjectsPageAsync(prefix, null, ct).ConfigureAwait(false);
        return page.Items;
    }

    public override async Task<StorageListPage> ListObjectsPageAsync(string prefix, string? cursor, CancellationToken ct)
    {
        // A cursor is used verbatim as the full request URL (the previous page's nextLink), so
        // prefix only shapes the first page's URL.
        var url = string.IsNullOrWhiteSpace(cursor) ? GraphChildrenUrl(prefix ?? string.Empty) + "?$top=200&$select=name,size,eTag,lastModifiedDateTime" : cursor;
        using var response = await SendWithRetryAsync(http, async token =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            await AuthorizeAsync(request, token).ConfigureAwait(false);
            return request;
        }, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A missing folder gives an empty page with no cursor rather than an error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) { response.Dispose(); return new(Array.Empty<StorageObjectInfo>(), null); }
            await EnsureSuccessAsync(response, "OneDrive list", ct).ConfigureAwait(false);
        }
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body);
        var items = new List<StorageObjectInfo>();
        if (document.RootElement.TryGetProperty("value", out var values) && values.ValueKind == JsonValueKind.Array)
            foreach (var item in values.EnumerateArray())
            {
                var name = TryGetString(item, "name");
                // Entries without a string name are skipped.
                if (string.IsNullOrWhiteSpace(name)) continue;
                long? size = item.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : null;
                var etag = TryGetString(item, "eTag");
                DateTimeOffset? updated = item.TryGetProperty("lastModifiedDateTime", out var u) && u.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(u.GetString(), out var parsed) ? parsed : null;
                // Keys are reported relative to RootFolder. For example prefix "replication" and
                // name "abc.glxbundle" give "replication/abc.glxbundle". Graph's item names are
                // used without sanitizing.
                items.Add(new((NormalizeKey(prefix ?? string.Empty) + "/" + name).Trim('/'), size, null, updated, etag));
            }
        // Absent on the last page, which leaves the cursor null.
        var next = TryGetString(document.RootElement, "@odata.nextLink");
        return new(items, next);
    }

    public override async Task DeleteObjectAsync(string key, CancellationToken ct)
        => await DeleteObjectAsync(key, null, ct).ConfigureAwait(false);
    /// <summary>
    /// If-Match is sent only for a non-blank ETag.
    /// </summary>
    public async Task DeleteObjectAsync(string key, string? ifMatchEtag, CancellationToken ct)
    {
        using var response = await SendWithRetryAsync(http, async token =>
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, GraphItemUrl(key));
            await AuthorizeAsync(request, token).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(ifMatchEtag)) request.Headers.TryAddWithoutValidation("If-Match", ifMatchEtag);
            return request;
        }, ct, retryTransient: false).ConfigureAwait(false);
        // A 404 counts as success, so deleting an object that is already gone does not throw.
        if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
        {
            await EnsureSuccessAsync(response, "OneDrive delete", ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the item's metadata and returns the pre-authenticated downloadUrl that Graph puts
    /// there. The expiry is worked out locally as now plus Ttl, or one hour by default; it is not
    /// taken from Graph.
    /// </summary>
    public override async Task<PublicUrlResult> CreatePublicUrlAsync(PublicUrlRequest request, CancellationToken ct)
    {
        using var response = await SendWithRetryAsync(http, async token =>
        {
            var message = new HttpRequestMessage(HttpMethod.Get, GraphItemUrl(request.Key));
            await AuthorizeAsync(message, token).ConfigureAwait(false);
            return message;
        }, ct, retryTransient: false).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "OneDrive public URL lookup", ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(body);
        if (document.RootElement.TryGetProperty("@microsoft.graph.downloadUrl", out var downloadUrl)
            && downloadUrl.ValueKind == JsonValueKind.String
            && Uri.TryCreate(downloadUrl.GetString(), UriKind.Absolute, out var uri))
        {
            return new PublicUrlResult(uri, DateTimeOffset.UtcNow.Add(request.Ttl ?? TimeSpan.FromHours(1)), request.ContentType);
        }
        throw new InvalidOperationException("OneDrive did not return a download URL for the uploaded file.");
    }

    /// <summary>
    /// The ":/content" suffix addresses the file's bytes instead of its metadata.
    /// </summary>
    private static string GraphItemContentUrl(string key) =>
        GraphItemUrl(key) + ":/content";

    /// <summary>
    /// For example, key "a b/c" gives ".../me/drive/root:/Dramenex/a%20b/c".
    /// </summary>
    private static string GraphItemUrl(string key) =>
        GraphRoot + "/me/drive/root:/" + EncodePath(FullKey(key));

    private static string GraphChildrenUrl(string key) =>
        GraphRoot + "/me/drive/root:/" + EncodePath(FullKey(key)) + ":/children";

    /// <summary>
    /// Escapes each segment separately, so the '/' separators stay literal while spaces and
    /// non-ASCII letters allowed by SanitizeSegment are percent-encoded.
    /// </summary>
    private static string EncodePath(string path) =>
        string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));

    /// <summary>
    /// Gives null when the property is missing or is not a JSON string.
    /// </summary>
    private static string? TryGetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
