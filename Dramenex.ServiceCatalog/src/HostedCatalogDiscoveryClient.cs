/*
 * Fetches the single canonical hosted extension catalog over HTTPS. It validates the catalog and
 * every embedded host manifest, then writes the manifests as files into a content-addressed
 * generation directory under the cache root. GetSnapshotAsync serves a fresh on-disk cache entry,
 * revalidates a stale one with an ETag conditional request, or downloads and validates a new body;
 * TryReadFreshSnapshotAsync only serves a fresh cache entry. Both paths hold one semaphore per
 * cache file and re-materialize the generation from the cached body, so a damaged or deleted
 * directory is rebuilt. They persist the cache file by temp-file rename and then prune older
 * generations and stale staging directories.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using Dramenex.ControlPlane;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Immutable manifest locations promoted from one hosted catalog snapshot.
/// </summary>
/// <param name="SourceUrl">The user-configured catalog source that produced this snapshot.</param>
/// <param name="SnapshotRoot">
/// Process-private local snapshot. Pass this value to a reload and activation path; never treat
/// <c>SnapshotRoot/Id/dramenex.module.json</c> as a trusted root.
/// </param>
/// <param name="FetchedAtUtc">UTC time at which the catalog was successfully obtained.</param>
/// <param name="FreshUntilUtc">UTC time until which the catalog is within its bounded freshness policy.</param>
/// <param name="Manifests">Parsed, validated host manifests in catalog order.</param>
public sealed record HostedCatalogSnapshot(
    string SourceUrl,
    string SnapshotRoot,
    DateTimeOffset FetchedAtUtc,
    DateTimeOffset FreshUntilUtc,
    IReadOnlyList<HostedCatalogManifest> Manifests
)
{
    /// <summary>The names the catalog source materializer and the catalog endpoints read.</summary>
    public string RootDirectory => SnapshotRoot;
    /// <summary>
    /// Exposes the same list as Manifests under the name the readers expect.
    /// </summary>
    public IReadOnlyList<HostedCatalogManifest> Entries => Manifests;
}

/// <summary>
/// One manifest loadable from a validated hosted catalog snapshot.
/// </summary>
/// <param name="ExtensionId">Canonical SafeExtensionId (equal to the manifest id).</param>
/// <param name="ManifestPath">
/// Absolute, snapshot-contained path to <c>dramenex.module.json</c>. The resolver verifies that every
/// compatibility/package/runtime/artifact metadata path remains inside the manifest directory.
/// </param>
public sealed record HostedCatalogManifest(string ExtensionId, string ManifestPath);

/// <summary>
/// Host-owned discovery + cache of hosted catalog snapshots (CLI parity without CLI execution).
/// URLs are reference-bearing HTTPS only; catalog JSON may carry embedded host manifests that
/// are parsed, validated, and materialized as a private snapshot — never executed.
/// </summary>
/// <remarks>
/// Manifest-only: reuses <see cref="ModuleManifestValidator"/>, <see cref="PackageDigest"/>,
/// and existing package-store paths in callers before activation. Extension mutation RPCs
/// remain deferred; this type only discovers, caches, and exposes snapshot roots.
/// </remarks>
public sealed class HostedCatalogDiscoveryClient
{
    /// <summary>
    /// Caps the downloaded body. ParseAndValidate applies the same 4 MiB bound, so a cached body
    /// larger than this is also rejected when it is read back.
    /// </summary>
    private const int MaxResponseBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Upper bound, in UTF-8 bytes, on each embedded hostManifest's raw JSON text.
    /// IsManifestDirectoryTree applies the same bound to manifest files on disk before it lets them
    /// be deleted.
    /// </summary>
    private const int MaxManifestBytes = 128 * 1024;
    /// <summary>
    /// Bounds the length of the extensions array, counting non-installable entries as well as
    /// installable ones.
    /// </summary>
    private const int MaxEntries = 500;
    /// <summary>
    /// Number of generations besides the current one that PruneGenerations keeps, so at most three
    /// generation directories remain per source after a prune.
    /// </summary>
    private const int RetainedPreviousGenerations = 2;
    /// <summary>
    /// Larger than MaxResponseBytes because System.Text.Json writes the byte[] Body as base64. A 4
    /// MiB body (4,194,304 bytes) becomes 5,592,408 characters, which still fits under 6,291,456
    /// together with the metadata.
    /// </summary>
    private const long MaxPersistedCacheBytes = 6L * 1024 * 1024;
    /// <summary>
    /// The only accepted catalog source. ValidateCatalogUrl requires the caller's URL to equal it
    /// exactly, the request is sent to it, and the final response URI must match it.
    /// </summary>
    private const string CatalogUrl = "https://api.catalog.example/v1/extensions/catalog";
    /// <summary>
    /// File name used inside each per-manifest folder of a generation.
    /// </summary>
    private const string ManifestFileName = "dramenex.module.json";
    /// <summary>
    /// Per-request deadline applied through a linked token that covers both the header exchange and
    /// the capped body read.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Tolerance for a cached FetchedAtUtc lying ahead of the clock; an entry beyond it is
    /// discarded.
    /// </summary>
    private static readonly TimeSpan MaximumClockSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Lifetime used when the server sends no max-age. It is also the ceiling for any lifetime, for
    /// a cached LifetimeSeconds and for the gap between FetchedAtUtc and FreshUntilUtc.
    /// </summary>
    private static readonly TimeSpan DefaultFreshness = TimeSpan.FromHours(1);
    /// <summary>
    /// Minimum age before a leftover staging directory is treated as abandoned and removed.
    /// </summary>
    private static readonly TimeSpan OrphanStagingAge = TimeSpan.FromHours(1);
    /// <summary>
    /// Lowercase ids of 2 to 128 characters that start with a letter or digit and then use only
    /// letters, digits, dots and hyphens. IsSafeExtensionId adds further checks on top.
    /// </summary>
    private static readonly Regex SafeIdPattern = new(
        @"^[a-z0-9][a-z0-9.-]{1,127}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Generation directory names: a 64-hex body hash, optionally followed by a hyphen and 32 hex
    /// digits from a GUID. The GUID suffix is added when the plain hash directory exists but is
    /// incomplete or different.
    /// </summary>
    private static readonly Regex GenerationNamePattern = new(
        @"^[a-f0-9]{64}(?:-[a-f0-9]{32})?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Staging directory names, dot-prefixed, in the form .{bodyHash}.{guid}.tmp, exactly as
    /// MaterializeGenerationAsync creates them.
    /// </summary>
    private static readonly Regex StagingNamePattern = new(
        @"^\.[a-f0-9]{64}\.[a-f0-9]{32}\.tmp$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Default transport. Redirects are not followed, so any 3xx reaches the non-200 branch of
    /// GetSnapshotAsync and fails; cookies are neither sent nor stored.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new HttpClient(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
    })
    {
        // Mirrors RequestTimeout. The linked token in GetSnapshotAsync enforces the same bound
        // when a caller supplies its own HttpClient.
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Gives other code in the assembly the same preconfigured client.
    /// </summary>
    internal static HttpClient SharedClient => SharedHttpClient;

    /// <summary>
    /// One semaphore per cache file path. It is static so that every instance in the process
    /// serializes reads, revalidation, materialization and pruning for the same source. Entries are
    /// created on demand and kept for the process lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CacheGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Absolute form of the constructor's cacheRoot; the cache file and the generations live under
    /// hosted/{sha256(url)} below it.
    /// </summary>
    private readonly string _cacheRoot;
    private readonly HttpClient _http;
    /// <summary>
    /// Time source for freshness and clock-skew decisions. The staging-age check in
    /// PruneGenerations reads the system clock instead.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Manifest validator applied to each embedded host manifest during ParseAndValidate.
    /// </summary>
    private readonly ModuleManifestValidator _manifestValidator;

    /// <summary>
    /// Options for the cache file only: camelCase names, and a null ETag is omitted rather than
    /// written.
    /// </summary>
    private static readonly JsonSerializerOptions CacheJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// On-disk cache entry, schema version 1. Body holds the catalog bytes exactly as received, so
    /// the parsed view and the generation can be rebuilt from it on every read.
    /// </summary>
    private sealed record PersistedCache(
        int SchemaVersion,
        string SourceUrl,
        string? ETag,
        DateTimeOffset FetchedAtUtc,
        DateTimeOffset FreshUntilUtc,
        long LifetimeSeconds,
        string GenerationId,
        byte[] Body
    );

    /// <summary>
    /// In-memory view of a cache entry after TryReadCacheAsync has re-parsed and re-validated Body.
    /// </summary>
    private sealed record CachedSnapshot(
        byte[] Body,
        ParsedCatalog Parsed,
        string? ETag,
        DateTimeOffset FetchedAtUtc,
        DateTimeOffset FreshUntilUtc,
        string GenerationId,
        long LifetimeSeconds
    );

    /// <summary>
    /// Holds only installable entries with an embedded manifest, in catalog order.
    /// </summary>
    private sealed record ParsedCatalog(IReadOnlyList<ParsedManifest> Manifests);

    /// <summary>
    /// RawJson is the manifest's exact JSON text from the catalog. It is written to disk unchanged
    /// and compared byte-for-byte by GenerationIsComplete.
    /// </summary>
    private sealed record ParsedManifest(string Id, string RawJson);

    /// <summary>Creates a discovery client rooted at the host's private data directory.</summary>
    public HostedCatalogDiscoveryClient(
        string cacheRoot,
        HttpClient? httpClient = null,
        Func<DateTimeOffset>? clock = null,
        ModuleManifestValidator? manifestValidator = null
    )
    {
        // Rejects null, empty or whitespace before the path is normalized.
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
        _cacheRoot = Path.GetFullPath(cacheRoot);
        _http = httpClient ?? SharedHttpClient;
        // Defaults to UTC now; an injected clock pins every freshness comparison.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _manifestValidator = manifestValidator ?? new ModuleManifestValidator();
    }

    /// <summary>
    /// Returns the current catalog snapshot: fresh cache, conditional revalidation, or cache refresh.
    /// </summary>
    /// <param name="sourceUrl">Absolute HTTPS catalog URL including version, e.g. .../v1/extensions/catalog.</param>
    public async Task<HostedCatalogSnapshot> GetSnapshotAsync(
        string sourceUrl,
        CancellationToken ct = default
    )
    {
        // Any URL other than the canonical one throws before any cache or network access.
        ValidateCatalogUrl(sourceUrl);

        // The cache path comes from a SHA-256 of the URL string, so a given URL always maps to the
        // same file and the same semaphore.
        var cachePath = GetCacheFilePath(_cacheRoot, sourceUrl);
        var gate = CacheGates.GetOrAdd(cachePath, _ => new SemaphoreSlim(1, 1));
        // Waiting honors the caller's token. A cancelled wait throws before the try block, so
        // Release only runs after a successful wait.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A missing, oversized, malformed or inconsistent cache file yields null and is
            // deleted. This call then takes the network path without If-None-Match.
            var cached = await TryReadCacheAsync(cachePath, sourceUrl, ct).ConfigureAwait(false);
            var now = _clock();
            // Fresh means FreshUntilUtc is strictly after now; an entry whose freshness ends
            // exactly now is revalidated.
            if (cached is not null && cached.FreshUntilUtc > now)
            {
                // Even a fresh entry is re-materialized. Its generation directory is reused if it
                // still matches the parsed manifests byte-for-byte; otherwise a new directory is
                // written from the cached body.
                var (freshRoot, freshGenerationId) = await MaterializeGenerationAsync(
                        sourceUrl,
                        cached.Body,
                        cached.Parsed,
                        cached.GenerationId,
                        ct
                    )
                    .ConfigureAwait(false);
                // A changed generation id means the recorded directory was missing or differed.
                // The new id is persisted so the next read reuses that directory.
                if (!string.Equals(freshGenerationId, cached.GenerationId, StringComparison.Ordinal))
                {
                    cached = cached with { GenerationId = freshGenerationId };
                    await WriteCacheAtomicAsync(cachePath, sourceUrl, cached, ct).ConfigureAwait(false);
                }

                // Pruning runs after the current generation is complete and recorded, so it never
                // removes the directory being returned.
                PruneGenerations(sourceUrl, freshGenerationId);
                return ToSnapshot(sourceUrl, freshRoot, cached.FetchedAtUtc, cached.FreshUntilUtc, cached.Parsed);
            }

            // The request targets the constant, which sourceUrl was already checked to equal.
            using var request = new HttpRequestMessage(HttpMethod.Get, CatalogUrl);
            // If-None-Match is sent only when a valid cache entry exists and its stored ETag
            // parses as an entity tag, so a 304 always has a cached body behind it.
            if (cached?.ETag is not null && EntityTagHeaderValue.TryParse(cached.ETag, out var eTag))
                request.Headers.IfNoneMatch.Add(eTag);

            // Linked to the caller's token and cancelled after 30 seconds. Only the send and the
            // body read use it; materialization and cache writes use the caller's token alone.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(RequestTimeout);
            var requestCt = timeoutCts.Token;

            // ResponseHeadersRead lets the status, final URI and content headers be checked before
            // ReadCappedBodyAsync buffers the body.
            using var response = await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    requestCt
                )
                .ConfigureAwait(false);
            // The URI on the response's RequestMessage must equal the canonical endpoint; a null
            // URI fails too.
            var finalUri = response.RequestMessage?.RequestUri;
            if (finalUri is null || !UriEqualsCanonicalCatalog(finalUri))
                throw new InvalidOperationException(
                    $"The hosted catalog response did not come from the canonical HTTPS catalog endpoint."
                );

            // -----------------------------------------------------------------------
            // 304 Not Modified — refresh cache metadata without changing the snapshot root.
            // -----------------------------------------------------------------------
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                // A 304 is usable only when there is a cached body to reuse; without a cache entry
                // it is treated as bad data.
                if (cached is null)
                    throw new InvalidDataException(
                        "The hosted catalog returned 304 without a valid cached snapshot."
                    );

                // Without a max-age on the 304, the lifetime falls back to the cached
                // LifetimeSeconds, clamped to at most one hour. Example: cached 1800 seconds, no
                // max-age and no Age header give 1800 seconds of freshness from now.
                var cachePolicy = ReadCachePolicy(response, cached.LifetimeSeconds);
                // A no-store or private 304 removes the cache file, but the still-valid cached
                // body is served this one time.
                if (cachePolicy.DoNotStore)
                {
                    TryDelete(cachePath);
                    var (staleRoot, staleGenerationId) = await MaterializeGenerationAsync(
                            sourceUrl,
                            cached.Body,
                            cached.Parsed,
                            cached.GenerationId,
                            ct
                        )
                        .ConfigureAwait(false);
                    PruneGenerations(sourceUrl, staleGenerationId);
                    // FetchedAtUtc and FreshUntilUtc are both now, so the returned snapshot is
                    // already at the end of its freshness window.
                    return ToSnapshot(
                        sourceUrl,
                        staleRoot,
                        now,
                        now,
                        cached.Parsed
                    );
                }

                // The 304 path also re-materializes, so a damaged generation is rebuilt from the
                // cached body before the metadata is refreshed.
                var (refreshedRoot, refreshedGenerationId) = await MaterializeGenerationAsync(
                        sourceUrl,
                        cached.Body,
                        cached.Parsed,
                        cached.GenerationId,
                        ct
                    )
                    .ConfigureAwait(false);
                // Body and parsed manifests are kept, while the ETag, timestamps, lifetime and
                // generation id are replaced. A 304 without an ETag keeps the previous one.
                var refreshed = cached with
                {
                    ETag = response.Headers.ETag?.ToString() ?? cached.ETag,
                    FetchedAtUtc = now,
                    FreshUntilUtc = now + cachePolicy.RemainingFreshness,
                    LifetimeSeconds = (long)cachePolicy.Lifetime.TotalSeconds,
                    GenerationId = refreshedGenerationId,
                };
                // The refreshed metadata is persisted before pruning, so the recorded generation
                // id is the one that pruning preserves.
                await WriteCacheAtomicAsync(cachePath, sourceUrl, refreshed, ct)
                    .ConfigureAwait(false);
                PruneGenerations(sourceUrl, refreshedGenerationId);

                return ToSnapshot(
                    sourceUrl,
                    refreshedRoot,
                    refreshed.FetchedAtUtc,
                    refreshed.FreshUntilUtc,
                    cached.Parsed
                );
            }

            // Any status other than 200 and 304, including an unfollowed redirect, fails with the
            // status code attached.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new HttpRequestException(
                    message: $"The hosted catalog request failed with HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).",
                    inner: null,
                    statusCode: response.StatusCode
                );
            }

            // -----------------------------------------------------------------------
            // 200 — validate, stage, then atomically publish a new snapshot.
            // -----------------------------------------------------------------------
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The hosted catalog response must use the application/json content type.");

            // Uses the timeout-linked token, so a slow body counts against the 30-second request
            // budget.
            var body = await ReadCappedBodyAsync(response.Content, requestCt)
                .ConfigureAwait(false);

            // Validation happens before anything is written. An invalid body throws and leaves the
            // existing cache file and generations untouched.
            var parsed = ParseAndValidate(body);
            // A null fallback gives a 200 without max-age the default one-hour lifetime.
            var policy = ReadCachePolicy(response, null);
            // Fetch time is taken after the body has been read and validated.
            var fetchedAt = _clock();
            // Null preferred id makes the generation id the body hash, so identical bodies fetched
            // twice map to the same directory.
            var (generationRoot, generationId) = await MaterializeGenerationAsync(
                    sourceUrl,
                    body,
                    parsed,
                    preferredGenerationId: null,   // fresh body => new content-addressed generation id
                    ct
                )
                .ConfigureAwait(false);

            // On no-store or private, the new generation is still published and returned, but no
            // cache file remains. The next call therefore fetches again without If-None-Match.
            if (policy.DoNotStore)
            {
                TryDelete(cachePath);
                PruneGenerations(sourceUrl, generationId);
                return ToSnapshot(sourceUrl, generationRoot, fetchedAt, fetchedAt, parsed);
            }

            // Schema version 1 matches the check in TryReadCacheAsync.
            var entry = new PersistedCache(
                1,
                sourceUrl,
                response.Headers.ETag?.ToString(),
                fetchedAt,
                fetchedAt + policy.RemainingFreshness,
                (long)policy.Lifetime.TotalSeconds,
                generationId,
                body
            );
            // The cache file is written only after the generation directory is complete, so a
            // persisted GenerationId names a directory that existed at write time.
            await WriteCacheAtomicAsync(cachePath, sourceUrl, entry, ct).ConfigureAwait(false);
            // Prunes relative to the generation just recorded.
            PruneGenerations(sourceUrl, generationId);

            // The returned timestamps are the ones persisted, so this snapshot and later cache
            // reads agree.
            return ToSnapshot(sourceUrl, generationRoot, entry.FetchedAtUtc, entry.FreshUntilUtc, parsed);
        }
        finally
        {
            // Released on every exit path, including exceptions from the network, parsing or file
            // writes.
            gate.Release();
        }
    }

    /// <summary>
    /// Returns only a cached snapshot that is already fresh; it never contacts the extension
    /// registry. This is suitable for synchronous startup local-warm and tests.
    /// </summary>
    public async Task<HostedCatalogSnapshot?> TryReadFreshSnapshotAsync(
        string sourceUrl,
        CancellationToken ct = default
    )
    {
        // Same canonical-URL rule as GetSnapshotAsync; a different URL throws rather than
        // returning null.
        ValidateCatalogUrl(sourceUrl);
        var cachePath = GetCacheFilePath(_cacheRoot, sourceUrl);
        // Shares the per-path semaphore with GetSnapshotAsync, so the two never materialize or
        // prune the same source at once in this process.
        var gate = CacheGates.GetOrAdd(cachePath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var cached = await TryReadCacheAsync(cachePath, sourceUrl, ct).ConfigureAwait(false);
            // Returns null when there is no valid entry or FreshUntilUtc is at or before now. A
            // stale but valid entry stays on disk for GetSnapshotAsync to revalidate.
            if (cached is null || cached.FreshUntilUtc <= _clock()) return null;
            // Rebuilds the generation from the cached body when its directory is missing or
            // differs, as the fresh path of GetSnapshotAsync does. This method can therefore still
            // write files even though it never uses the network.
            var (root, generationId) = await MaterializeGenerationAsync(
                    sourceUrl,
                    cached.Body,
                    cached.Parsed,
                    cached.GenerationId,
                    ct
                )
                .ConfigureAwait(false);
            // Records a replacement generation id the same way the fresh path of GetSnapshotAsync
            // does.
            if (!string.Equals(generationId, cached.GenerationId, StringComparison.Ordinal))
            {
                cached = cached with { GenerationId = generationId };
                await WriteCacheAtomicAsync(cachePath, sourceUrl, cached, ct).ConfigureAwait(false);
            }

            // Pruning also runs here, so a read-only warm start still trims old generations.
            PruneGenerations(sourceUrl, generationId);
            return ToSnapshot(sourceUrl, root, cached.FetchedAtUtc, cached.FreshUntilUtc, cached.Parsed);
        }
        finally
        {
            gate.Release();
        }
    }

    // ---------------------------------------------------------------------------
    // Cache file path  (stable content-address of the catalog URL string)
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Returns the absolute path where the raw catalog JSON for <paramref name="sourceUrl"/> is cached.
    /// Exposed for tests and hosted activation diagnostics.
    /// </summary>
    public static string GetCacheFilePath(string cacheRoot, string sourceUrl)
    {
        // Validates first, so only the canonical URL ever receives a path.
        ValidateCatalogUrl(sourceUrl);
        // The path becomes {cacheRoot}/hosted/{64 lowercase hex}/catalog-cache.json. Generation
        // directories are siblings of this file under the same hashed folder.
        var urlHash = Sha256Hex(Encoding.UTF8.GetBytes(sourceUrl));
        return Path.Combine(Path.GetFullPath(cacheRoot), "hosted", urlHash, "catalog-cache.json");
    }

    // ---------------------------------------------------------------------------
    // Cache read / write
    // ---------------------------------------------------------------------------

    private async Task<CachedSnapshot?> TryReadCacheAsync(
        string cachePath,
        string sourceUrl,
        CancellationToken ct
    )
    {
        // No file means no cache and nothing to delete.
        if (!File.Exists(cachePath)) return null;

        try
        {
            // FileShare.Read lets other readers open the file concurrently; the semaphore only
            // coordinates within this process.
            await using var stream = new FileStream(
                cachePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                useAsync: true
            );
            // Size is checked before deserializing, so an empty or oversized file is rejected
            // without being read.
            if (stream.Length <= 0 || stream.Length > MaxPersistedCacheBytes)
                throw new InvalidDataException(
                    $"The hosted catalog cache entry must be between 1 and {MaxPersistedCacheBytes} bytes."
                );

            // System.Text.Json decodes Body from base64 during deserialization.
            var entry = await JsonSerializer
                .DeserializeAsync<PersistedCache>(stream, CacheJsonOptions, ct)
                .ConfigureAwait(false);

            // A JSON null document yields no entry; the file is left in place and the caller
            // proceeds as if nothing was cached.
            if (entry is null) return null;
            // Only schema version 1 is understood; any other version deletes the file through the
            // catch below.
            if (entry.SchemaVersion != 1)
                throw new InvalidDataException($"Unsupported hosted catalog cache schema version {entry.SchemaVersion}.");
            // The file is already keyed by a hash of the URL, and the stored URL must also match
            // exactly.
            if (!string.Equals(entry.SourceUrl, sourceUrl, StringComparison.Ordinal))
                throw new InvalidDataException("The hosted catalog cache URL does not match the requested catalog source.");
            // LifetimeSeconds must lie between 0 and 3600, FetchedAtUtc may be at most five
            // minutes ahead of the clock, and the freshness window may be at most one hour.
            // Example: fetched at T and fresh until T plus 90 minutes fails; fresh until T plus 45
            // minutes passes.
            if (entry.LifetimeSeconds < 0
                || entry.LifetimeSeconds > (long)DefaultFreshness.TotalSeconds
                || entry.FetchedAtUtc > _clock() + MaximumClockSkew
                || entry.FreshUntilUtc > entry.FetchedAtUtc + DefaultFreshness)
            {
                throw new InvalidDataException("The hosted catalog cache freshness metadata is invalid.");
            }
            // The generation id becomes a directory name under the source folder, so it must be a
            // bare hash or hash-guid name.
            if (!Regex.IsMatch(
                entry.GenerationId,
                @"^[a-f0-9]{64}(?:-[a-f0-9]{32})?$",
                RegexOptions.CultureInvariant))
            {
                throw new InvalidDataException("The hosted catalog cache generation identifier is invalid.");
            }

            // The cached body is fully re-validated on every read, so edits to the file or
            // stricter validation rules take effect before anything is served.
            var parsed = ParseAndValidate(entry.Body);
            return new CachedSnapshot(
                entry.Body,
                parsed,
                entry.ETag,
                entry.FetchedAtUtc,
                entry.FreshUntilUtc,
                entry.GenerationId,
                entry.LifetimeSeconds
            );
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Any validation or I/O failure deletes the cache file and reports no cache.
            // Cancellation and other exceptions propagate and leave the file in place.
            TryDelete(cachePath);
            return null;
        }
    }

    // ---------------------------------------------------------------------------
    // Capped response body read
    // ---------------------------------------------------------------------------

    private async Task<byte[]> ReadCappedBodyAsync(HttpContent content, CancellationToken ct)
    {
        // A declared length above the cap fails before any body bytes are read.
        if (content.Headers.ContentLength is { } declaredLength and > MaxResponseBytes)
            throw new InvalidDataException(
                $"The hosted catalog response exceeds the {MaxResponseBytes}-byte limit."
            );

        await using var input = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Presizes the buffer from Content-Length when it is between 1 byte and the cap, otherwise
        // starts at 80 KiB. The checked cast cannot overflow because the value is at most 4 MiB.
        var capacity = content.Headers.ContentLength is > 0 and <= MaxResponseBytes
            ? checked((int)content.Headers.ContentLength.Value)
            : 81920;
        await using var output = new MemoryStream(Math.Min(capacity, MaxResponseBytes));
        var buffer = new byte[81920];
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0) break;
            // The cap is enforced on bytes actually received, so a missing or understated
            // Content-Length cannot push past it. Example: 4,194,000 bytes buffered plus a
            // 400-byte read exceeds 4,194,304 and throws.
            if (output.Length + read > MaxResponseBytes)
                throw new InvalidDataException(
                    $"The hosted catalog response exceeds the {MaxResponseBytes}-byte limit."
                );
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        // Returns exactly the received bytes; the caller stores them unchanged as the cache Body.
        return output.ToArray();
    }

    // ---------------------------------------------------------------------------
    // Catalog JSON parse + host-manifest validation
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Parses the catalog JSON and validates every installable entry's embedded host manifest.
    /// Fails closed on a schema/ID/version/digest/signature/capability/path mismatch.
    /// No handler or extension code is executed.
    /// </summary>
    private ParsedCatalog ParseAndValidate(byte[] body)
    {
        // Also guards bodies read back from the cache file, which never pass through
        // ReadCappedBodyAsync.
        if (body.Length == 0 || body.Length > MaxResponseBytes)
            throw new InvalidDataException("The hosted catalog response is empty or exceeds its size limit.");

        try
        {
            // Trailing commas and comments are rejected, and nesting beyond 64 levels raises a
            // JsonException that the catch below converts.
            using var document = JsonDocument.Parse(
                body,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 64,
                }
            );
            // JsonDocument keeps repeated property names. Rejecting duplicates everywhere first
            // means no lookup below ever has to choose between repeated names.
            ValidateNoDuplicateProperties(document.RootElement, "$", 0);
            var root = document.RootElement;
            // The root must be an object with an integer schemaVersion of exactly 1 and an
            // extensions array; a fractional or out-of-range number fails TryGetInt32.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schemaVersion", out var schemaVersionElement) ||
                schemaVersionElement.ValueKind != JsonValueKind.Number ||
                !schemaVersionElement.TryGetInt32(out var schemaVersion) ||
                schemaVersion != 1 ||
                !root.TryGetProperty("extensions", out var extensionsElement) ||
                extensionsElement.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException(
                    "The hosted catalog must be a schemaVersion 1 object with an extensions array.");
            }
            // The entry limit counts every entry, whether or not it is installable.
            if (extensionsElement.GetArrayLength() > MaxEntries)
                throw new InvalidDataException($"The hosted catalog contains more than {MaxEntries} entries.");

            var manifests = new List<ParsedManifest>();
            // Ids must be unique within the catalog; a repeat fails the whole catalog instead of
            // one entry replacing another.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Position in the array, used only in error messages.
            var index = 0;
            foreach (var entry in extensionsElement.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object ||
                    !entry.TryGetProperty("id", out var idElement) ||
                    idElement.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException($"Hosted catalog extension at index {index} must have a string id.");
                }
                var entryId = idElement.GetString() ?? "";
                // Checked before the manifest is touched, because the id later becomes the input
                // to a folder-name hash and is compared with the manifest id.
                if (!IsSafeExtensionId(entryId))
                    throw new InvalidDataException($"Hosted catalog extension at index {index} has an unsafe id.");
                if (!seenIds.Add(entryId))
                    throw new InvalidDataException($"The hosted catalog contains duplicate extension id '{entryId}'.");
                // Every entry, installable or not, needs a string version and an install object
                // with a boolean installable.
                if (!entry.TryGetProperty("version", out var versionElement) ||
                    versionElement.ValueKind != JsonValueKind.String ||
                    !entry.TryGetProperty("install", out var installElement) ||
                    installElement.ValueKind != JsonValueKind.Object ||
                    !installElement.TryGetProperty("installable", out var installableElement) ||
                    installableElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new InvalidDataException(
                        $"Hosted catalog entry '{entryId}' is missing its version or installability metadata.");
                }
                var installable = installableElement.GetBoolean();
                // hostManifest counts as present only when it is a JSON object; null and absence
                // both mean no manifest.
                var hasManifest = entry.TryGetProperty("hostManifest", out var manifestElement)
                    && manifestElement.ValueKind == JsonValueKind.Object;
                // Any other kind, such as a string, number, array or boolean, is rejected rather
                // than treated as absent.
                if (entry.TryGetProperty("hostManifest", out manifestElement) &&
                    manifestElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
                {
                    throw new InvalidDataException(
                        $"Hosted catalog entry '{entryId}' has a malformed hostManifest.");
                }
                // installable true requires an object manifest and false forbids one.
                // Non-installable entries contribute nothing to the snapshot.
                if (installable != hasManifest)
                    throw new InvalidDataException(
                        $"Hosted catalog entry '{entryId}' hostManifest must be present exactly when install.installable is true.");

                if (hasManifest)
                {
                    // Keeps the raw text verbatim; this is what is written to disk, not a
                    // re-serialization of the deserialized model.
                    var rawManifestJson = manifestElement.GetRawText();
                    if (Encoding.UTF8.GetByteCount(rawManifestJson) > MaxManifestBytes)
                        throw new InvalidDataException(
                            $"Hosted manifest '{entryId}' exceeds the {MaxManifestBytes}-byte limit.");
                    // Deserialized with the control plane's shared JSON options. A null result
                    // throws as an empty manifest.
                    var manifest = JsonSerializer.Deserialize<ModuleManifest>(
                        rawManifestJson,
                        ControlPlaneJson.Options
                    ) ?? throw new InvalidDataException($"Hosted manifest '{entryId}' is empty.");
                    // Catalog id and version must equal the manifest's id and version exactly
                    // (ordinal), and the manifest id must itself pass IsSafeExtensionId.
                    if (!string.Equals(entryId, manifest.Id, StringComparison.Ordinal) ||
                        !string.Equals(versionElement.GetString(), manifest.Version, StringComparison.Ordinal) ||
                        !IsSafeExtensionId(manifest.Id))
                        throw new InvalidDataException(
                            $"Hosted catalog id/version '{entryId}' does not match its host manifest id/version.");

                    // Manifest-only validation: existing validator (no handler execution).
                    var validation = _manifestValidator.Validate(manifest);
                    if (!validation.IsValid)
                    {
                        // Only the first validator error is reported, with its path and message.
                        var first = validation.Errors[0];
                        throw new InvalidDataException(
                            $"Hosted manifest '{entryId}' is invalid at {first.Path}: {first.Message}");
                    }

                    // Adds digest and download-URL checks on every artifact, including each native
                    // dependency's artifacts.
                    ValidateManifestArtifacts(manifest, entryId);
                    manifests.Add(new ParsedManifest(entryId, rawManifestJson));
                }
                index++;
            }

            // An empty list is valid, for example when no entry is installable, and yields an
            // empty generation.
            return new ParsedCatalog(manifests);
        }
        catch (JsonException ex)
        {
            // Malformed JSON, including excess depth, becomes InvalidDataException, so callers and
            // TryReadCacheAsync handle it like any other validation failure.
            throw new InvalidDataException($"The hosted catalog contains malformed JSON: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Atomically materializes a complete generation below the catalog-URL directory. A preferred
    /// ETag generation that is incomplete or differs from the body is never reused.
    /// </summary>
    private async Task<(string Root, string Id)> MaterializeGenerationAsync(
        string sourceUrl,
        byte[] body,
        ParsedCatalog parsed,
        string? preferredGenerationId,
        CancellationToken ct
    )
    {
        // Same hashed folder as GetCacheFilePath, so the cache file and its generations share one
        // directory.
        var sourceKey = Sha256Hex(Encoding.UTF8.GetBytes(sourceUrl));
        var bodyHash = Sha256Hex(body);
        var sourceRoot = Path.Combine(_cacheRoot, "hosted", sourceKey);
        // A cached id is tried first; a fresh 200 body passes null and falls back to the body
        // hash.
        var generationId = preferredGenerationId ?? bodyHash;
        var generationRoot = Path.Combine(sourceRoot, generationId);
        // A directory is reused only when every manifest file exists with exactly the expected
        // bytes.
        if (GenerationIsComplete(generationRoot, parsed)) return (generationRoot, generationId);
        // An existing directory that fails the completeness check is never overwritten; a unique
        // hash-guid name is used instead. Example: body hash H with a damaged directory H yields a
        // new directory H-{32 hex}.
        if (Directory.Exists(generationRoot))
        {
            generationId = bodyHash + "-" + Guid.NewGuid().ToString("N");
            generationRoot = Path.Combine(sourceRoot, generationId);
        }

        Directory.CreateDirectory(sourceRoot);
        // Staging lives beside the generations, so Directory.Move stays within one parent folder
        // and one volume.
        var stagingRoot = Path.Combine(
            sourceRoot,
            $".{bodyHash}.{Guid.NewGuid():N}.tmp"
        );
        try
        {
            Directory.CreateDirectory(stagingRoot);
            foreach (var manifest in parsed.Manifests)
            {
                // Cancellation is checked between manifests; a cancelled write goes through the
                // cleanup in the outer catch.
                ct.ThrowIfCancellationRequested();
                // Each manifest goes into a folder named by the SHA-256 of its id, never the id
                // text itself.
                var manifestRoot = Path.Combine(
                    stagingRoot,
                    Sha256Hex(Encoding.UTF8.GetBytes(manifest.Id))
                );
                Directory.CreateDirectory(manifestRoot);
                // Written as UTF-8 without a BOM, so the file bytes equal
                // Encoding.UTF8.GetBytes(RawJson), which GenerationIsComplete compares against.
                await File.WriteAllTextAsync(
                        Path.Combine(manifestRoot, ManifestFileName),
                        manifest.RawJson,
                        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                        ct
                    )
                    .ConfigureAwait(false);
            }

            try
            {
                // Publishes the whole staged tree in one rename; the target name must not exist
                // yet.
                Directory.Move(stagingRoot, generationRoot);
            }
            catch (IOException) when (GenerationIsComplete(generationRoot, parsed))
            {
                // Another publisher already moved an identical tree into place, so this staging
                // copy is discarded and that tree is used.
                Directory.Delete(stagingRoot, recursive: true);
            }
        }
        catch
        {
            // On any failure, including cancellation, the staging tree is removed if possible and
            // the error rethrown. A leftover staging directory is later removed by
            // PruneGenerations once it is an hour old.
            if (Directory.Exists(stagingRoot))
            {
                try { Directory.Delete(stagingRoot, recursive: true); }
                catch (IOException) { }
            }
            throw;
        }

        // Final check after either a successful move or acceptance of a concurrent tree; anything
        // short of a complete tree fails the call.
        if (!GenerationIsComplete(generationRoot, parsed))
            throw new IOException("The hosted catalog manifest snapshot was not materialized completely.");
        return (generationRoot, generationId);
    }

    private void PruneGenerations(string sourceUrl, string currentGenerationId)
    {
        // Pruning runs only when the current id has a valid generation name.
        if (!GenerationNamePattern.IsMatch(currentGenerationId)) return;
        var sourceKey = Sha256Hex(Encoding.UTF8.GetBytes(sourceUrl));
        var hostedRoot = Path.Combine(_cacheRoot, "hosted");
        var sourceRoot = Path.Combine(hostedRoot, sourceKey);
        try
        {
            // Stops if any directory in the cache-root, hosted, source chain is a reparse point or
            // cannot be inspected, so deletion never passes through a link.
            if (!Directory.Exists(sourceRoot) || HasReparsePoint(_cacheRoot)
                || HasReparsePoint(hostedRoot) || HasReparsePoint(sourceRoot))
                return;
            var normalizedSourceRoot = Path.GetFullPath(sourceRoot);
            // Candidates are direct children with generation-shaped names that are not reparse
            // points, ordered newest LastWriteTimeUtc first with ties broken by name.
            var children = Directory.EnumerateDirectories(normalizedSourceRoot, "*", SearchOption.TopDirectoryOnly)
                .Where(path => IsContainedPath(normalizedSourceRoot, path)
                    && GenerationNamePattern.IsMatch(Path.GetFileName(path))
                    && !HasReparsePoint(path))
                .Select(path => new DirectoryInfo(path))
                .OrderByDescending(directory => directory.LastWriteTimeUtc)
                .ThenBy(directory => directory.Name, StringComparer.Ordinal)
                .ToArray();
            // Keep the committed generation plus the newest two previous committed generations.
            var keep = children
                .Where(directory => !string.Equals(directory.Name, currentGenerationId, StringComparison.Ordinal))
                .Take(RetainedPreviousGenerations)
                .Select(directory => directory.FullName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Deletes everything except the current generation and the kept ones. Example: current
            // C plus older generations G1 (newest) to G4 (oldest) keeps C, G1 and G2 and deletes
            // G3 and G4.
            foreach (var directory in children)
            {
                if (string.Equals(directory.Name, currentGenerationId, StringComparison.Ordinal)
                    || keep.Contains(directory.FullName)) continue;
                // A directory whose contents do not have the snapshot layout is left in place
                // without an error.
                DeleteOwnedDirectoryWithoutFollowingLinks(normalizedSourceRoot, directory.FullName);
            }

            // Failed/crashed staging is private data. It is never trusted, and only stale entries
            // are removed so a concurrent in-flight publication is not disturbed.
            var staleStaging = DateTime.UtcNow - OrphanStagingAge;
            // Staging directories younger than an hour may still be in use by another
            // materialization and are left alone.
            foreach (var path in Directory.EnumerateDirectories(normalizedSourceRoot, "*", SearchOption.TopDirectoryOnly)
                .Where(path => IsContainedPath(normalizedSourceRoot, path)
                    && StagingNamePattern.IsMatch(Path.GetFileName(path))
                    && !HasReparsePoint(path)))
            {
                var directory = new DirectoryInfo(path);
                // Age is judged by the directory's last write time against the system clock.
                if (directory.LastWriteTimeUtc < staleStaging)
                    DeleteOwnedDirectoryWithoutFollowingLinks(normalizedSourceRoot, directory.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Pruning is a best-effort cleanup; it must never make a verified catalog unavailable.
        }
    }

    /// <summary>
    /// Deletes a tree only when it sits strictly inside ownedRoot, contains no reparse points and,
    /// at the top level, has the snapshot layout. It returns false at the first entry it will not
    /// or cannot remove, which can leave a partly deleted tree.
    /// </summary>
    private static bool DeleteOwnedDirectoryWithoutFollowingLinks(
        string ownedRoot,
        string directoryPath,
        bool validateSnapshotShape = true)
    {
        try
        {
            var normalizedOwnedRoot = Path.GetFullPath(ownedRoot);
            var normalizedDirectory = Path.GetFullPath(directoryPath);
            // All three guards must pass before anything is deleted; the layout check applies only
            // on the top-level call.
            if (!IsContainedPath(normalizedOwnedRoot, normalizedDirectory)
                || HasReparsePoint(normalizedDirectory)
                || (validateSnapshotShape && !IsOwnedSnapshotDirectoryTree(normalizedDirectory)))
                return false;

            // Each child is rechecked when it is deleted, so a link that appears after the layout
            // check is not followed.
            foreach (var child in Directory.EnumerateFileSystemEntries(normalizedDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                if (!IsContainedPath(normalizedOwnedRoot, child) || HasReparsePoint(child)) return false;
                var attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // Subdirectories skip the layout check, which was already applied to the whole
                    // tree from the top.
                    if (!DeleteOwnedDirectoryWithoutFollowingLinks(
                            normalizedOwnedRoot,
                            child,
                            validateSnapshotShape: false))
                        return false;
                }
                else
                {
                    // Plain files are deleted directly; directories recurse with the same owned
                    // root.
                    File.Delete(child);
                }
            }
            // A non-recursive delete fails if anything was added meanwhile, and that failure is
            // caught and reported as false.
            Directory.Delete(normalizedDirectory, recursive: false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only a generation- or staging-named directory whose children are all 64-hex folders,
    /// each holding a single manifest file.
    /// </summary>
    private static bool IsOwnedSnapshotDirectoryTree(string root)
    {
        if (HasReparsePoint(root)) return false;
        var name = Path.GetFileName(root);
        var isStaging = StagingNamePattern.IsMatch(name);
        // A name matching neither pattern is not a snapshot directory at all.
        if (!GenerationNamePattern.IsMatch(name) && !isStaging) return false;
        try
        {
            foreach (var child in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.TopDirectoryOnly))
            {
                if (HasReparsePoint(child)) return false;
                // Each child must be a directory with a 64-hex name and a valid manifest folder
                // inside; any plain file at this level fails.
                if ((File.GetAttributes(child) & FileAttributes.Directory) == 0
                    || !Regex.IsMatch(Path.GetFileName(child), "^[a-f0-9]{64}$", RegexOptions.CultureInvariant)
                    || !IsManifestDirectoryTree(child, allowEmpty: isStaging)) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static bool IsManifestDirectoryTree(string path, bool allowEmpty)
    {
        if (HasReparsePoint(path)) return false;
        try
        {
            var children = Directory.EnumerateFileSystemEntries(path, "*", SearchOption.TopDirectoryOnly)
                .ToArray();
            // An empty manifest folder is allowed only in staging, where a failure can occur
            // between creating the folder and writing its file.
            if (children.Length == 0) return allowEmpty;
            // Requires exactly one regular file named dramenex.module.json, no larger than
            // MaxManifestBytes.
            return children.Length == 1
                && string.Equals(Path.GetFileName(children[0]), ManifestFileName, StringComparison.Ordinal)
                && !HasReparsePoint(children[0])
                && (File.GetAttributes(children[0]) & FileAttributes.Directory) == 0
                && new FileInfo(children[0]).Length <= MaxManifestBytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only for a strict descendant: the root itself, a path reaching outside through .., and
    /// a different drive or root all return false. Example: root /c/hosted/h with path
    /// /c/hosted/h/x gives relative x and true; /c/hosted/other gives ../other and false.
    /// </summary>
    private static bool IsContainedPath(string root, string path)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        return !string.Equals(relative, ".", StringComparison.Ordinal)
            && !Path.IsPathRooted(relative)
            && !string.Equals(relative, "..", StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Any failure to read attributes, including a missing path, counts as a reparse point, so
    /// callers skip that path.
    /// </summary>
    private static bool HasReparsePoint(string path)
    {
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return true;
        }
    }

    /// <summary>
    /// Complete means the directory exists and every parsed manifest's file exists with
    /// byte-identical content. With no manifests, any existing directory is complete.
    /// </summary>
    private static bool GenerationIsComplete(string root, ParsedCatalog parsed)
    {
        if (!Directory.Exists(root)) return false;
        foreach (var manifest in parsed.Manifests)
        {
            var manifestPath = Path.Combine(
                root,
                Sha256Hex(Encoding.UTF8.GetBytes(manifest.Id)),
                ManifestFileName
            );
            if (!File.Exists(manifestPath)) return false;
            try
            {
                var expected = Encoding.UTF8.GetBytes(manifest.RawJson);
                // Compares against UTF-8 bytes without a BOM, matching how
                // MaterializeGenerationAsync writes the file.
                if (!File.ReadAllBytes(manifestPath).AsSpan().SequenceEqual(expected)) return false;
            }
            catch (IOException)
            {
                // An unreadable file counts as incomplete, which leads MaterializeGenerationAsync
                // to publish a new directory.
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds each manifest path with the same layout MaterializeGenerationAsync writes:
    /// root/{sha256(id)}/dramenex.module.json.
    /// </summary>
    private static HostedCatalogSnapshot ToSnapshot(
        string sourceUrl,
        string root,
        DateTimeOffset fetchedAt,
        DateTimeOffset freshUntil,
        ParsedCatalog parsed
    ) =>
        new(
            sourceUrl,
            root,
            fetchedAt,
            freshUntil,
            parsed.Manifests
                .Select(entry => new HostedCatalogManifest(
                    entry.Id,
                    Path.Combine(root, Sha256Hex(Encoding.UTF8.GetBytes(entry.Id)), ManifestFileName)
                ))
                .ToArray()
        );

    /// <summary>
    /// Writes <paramref name="entry"/> to <paramref name="path"/> atomically:
    /// write to a sibling temp file, then rename (atomic on the same volume).
    /// </summary>
    private static async Task WriteCacheAtomicAsync(
        string path,
        string sourceUrl,
        PersistedCache entry,
        CancellationToken ct
    )
    {
        // The cache path always has a parent, since GetCacheFilePath nests it under hosted/{hash}.
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);

        // A random sibling name in the same directory keeps the final rename on one volume and
        // keeps concurrent writers from colliding.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than overwriting if the temporary name already exists.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true
            ))
            {
                // SourceUrl is forced to the caller's URL, so the file passes the URL check in
                // TryReadCacheAsync for that source.
                await JsonSerializer.SerializeAsync(stream, entry with { SourceUrl = sourceUrl }, CacheJsonOptions, ct)
                    .ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            // Readers see either the old file or the complete new one, never a partial write.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file if serialization or the move failed; after a successful
            // move the temporary path no longer exists.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Converts an in-memory entry back to schema-1 form and writes it; the returned entry is the
    /// same object that was passed in.
    /// </summary>
    private async Task<CachedSnapshot> WriteCacheAtomicAsync(
        string path,
        string sourceUrl,
        CachedSnapshot entry,
        CancellationToken ct
    )
    {
        var persisted = new PersistedCache(
            1,
            sourceUrl,
            entry.ETag,
            entry.FetchedAtUtc,
            entry.FreshUntilUtc,
            entry.LifetimeSeconds,
            entry.GenerationId,
            entry.Body
        );
        await WriteCacheAtomicAsync(path, sourceUrl, persisted, ct).ConfigureAwait(false);
        return entry;
    }

    // ---------------------------------------------------------------------------
    // Freshness policy
    // ---------------------------------------------------------------------------

    private sealed record CachePolicy(
        bool DoNotStore,
        TimeSpan Lifetime,
        TimeSpan RemainingFreshness
    );

    /// <summary>
    /// Decides whether to store the response and how long it stays fresh. Example: max-age 7200
    /// with Age 600 gives a lifetime of 3600 (capped) and 3000 seconds remaining.
    /// </summary>
    private static CachePolicy ReadCachePolicy(HttpResponseMessage response, long? fallbackLifetimeSeconds)
    {
        var cc = response.Headers.CacheControl;
        // Both no-store and private mean do-not-store.
        var doNotStore = cc?.NoStore == true || cc?.Private == true;
        var noCache = cc?.NoCache == true;

        // Apply defaults and max-age cap before any calculation.
        var rawMaxAge = cc?.MaxAge
            ?? TimeSpan.FromSeconds(Math.Clamp(
                fallbackLifetimeSeconds ?? (long)DefaultFreshness.TotalSeconds,
                0L,
                (long)DefaultFreshness.TotalSeconds
            ));

        // no-cache forces a zero lifetime, so the entry is stored but immediately stale. Otherwise
        // negative values become zero and anything above an hour becomes an hour.
        var lifetime = noCache
            ? TimeSpan.Zero
            : MinNonNegative(rawMaxAge, DefaultFreshness);

        // Age header tells us how old the representation already is (on receipt).
        var ageOnArrival = response.Headers.Age ?? TimeSpan.Zero;
        // An Age at or past the lifetime leaves no freshness; otherwise the remainder is lifetime
        // minus age.
        var remaining = ageOnArrival >= lifetime
            ? TimeSpan.Zero
            : lifetime - ageOnArrival;

        // Lifetime is what gets persisted as LifetimeSeconds; the remaining freshness sets
        // FreshUntilUtc.
        return new CachePolicy(doNotStore, lifetime, remaining);
    }

    private static TimeSpan MinNonNegative(TimeSpan value, TimeSpan cap)
    {
        // Zero and negative durations both yield zero, so a negative max-age never produces a past
        // FreshUntilUtc.
        if (value <= TimeSpan.Zero) return TimeSpan.Zero;
        return value < cap ? value : cap;
    }

    // ---------------------------------------------------------------------------
    // Artifact / URL / ID validation helpers
    // ---------------------------------------------------------------------------

    private static void ValidateManifestArtifacts(ModuleManifest manifest, string id)
    {
        // Checks top-level artifacts first, then each native dependency's artifacts, with the
        // dependency's package id in the error text.
        ValidateArtifacts(manifest.Artifacts, $"manifest '{id}' artifacts");
        foreach (var dependency in manifest.NativeDependencies)
        {
            ValidateArtifacts(dependency.Artifacts, $"manifest '{id}' native dependency '{dependency.PackageId}' artifacts");
        }
    }

    private static void ValidateArtifacts(IReadOnlyList<ModuleArtifact> artifacts, string context)
    {
        for (var index = 0; index < artifacts.Count; index++)
        {
            var artifact = artifacts[index];
            // The digest must parse with PackageDigest and carry no leading or trailing
            // whitespace.
            if (!PackageDigest.TryParse(artifact.Sha256, out _) ||
                !string.Equals(artifact.Sha256, artifact.Sha256.Trim(), StringComparison.Ordinal))
            {
                throw new InvalidDataException($"The {context} item {index} has an invalid SHA-256 digest.");
            }
            // The download URL must be absolute HTTPS with a non-blank host and no user-info or
            // fragment; query strings are allowed.
            if (!Uri.TryCreate(artifact.Url, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(uri.Host) ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                uri.Fragment.Length > 0)
            {
                throw new InvalidDataException(
                    $"The {context} item {index} URL must be an absolute HTTPS URL without user-info or a fragment.");
            }
        }
    }

    /// <summary>
    /// Combines the id regex with checks against consecutive dots, a trailing dot, path separators
    /// and anything Path.GetFileName would alter, so the id is a single plain name.
    /// </summary>
    private static bool IsSafeExtensionId(string id) =>
        SafeIdPattern.IsMatch(id) &&
        !id.Contains("..", StringComparison.Ordinal) &&
        !id.EndsWith(".", StringComparison.Ordinal) &&
        !id.Contains("/", StringComparison.Ordinal) &&
        !id.Contains("\\", StringComparison.Ordinal) &&
        string.Equals(Path.GetFileName(id), id, StringComparison.Ordinal);

    private static void ValidateNoDuplicateProperties(
        JsonElement element,
        string path,
        int depth)
    {
        // The depth bound matches the parser's MaxDepth of 64.
        if (depth > 64)
            throw new InvalidDataException("The hosted catalog JSON exceeds the maximum nesting depth.");
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names are compared case-insensitively, so "id" and "Id" in the same object count as
            // duplicates.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException(
                        $"The hosted catalog contains duplicate JSON property '{path}.{property.Name}'.");
                // Path text such as $.extensions[0].id is built only for error messages.
                ValidateNoDuplicateProperties(
                    property.Value,
                    path + "." + property.Name,
                    depth + 1);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            // Arrays add no names of their own but are walked so objects nested inside them are
            // checked too.
            var index = 0;
            foreach (var child in element.EnumerateArray())
                ValidateNoDuplicateProperties(child, $"{path}[{index++}]", depth + 1);
        }
    }

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> for any URL that isn't the exact canonical
    /// hosted catalog endpoint. The client never follows redirects, and a canonical request that
    /// somehow returns a non-canonical final URI is also rejected.
    /// </summary>
    private static void ValidateCatalogUrl(string sourceUrl)
    {
        // Exact ordinal match, so a trailing slash, different casing, an explicit port or a query
        // string all fail.
        if (!string.Equals(
                sourceUrl,
                CatalogUrl,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Hosted catalog sources must use the canonical HTTPS endpoint '{CatalogUrl}'. " +
                $"Update this source URL and retry.");
        }
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="uri"/> points exactly to the canonical catalog endpoint.
    /// User-info, extra query, fragments, and non-HTTPS schemes are rejected.
    /// </summary>
    private static bool UriEqualsCanonicalCatalog(Uri uri)
    {
        // Relative URIs are rejected outright.
        if (!uri.IsAbsoluteUri) return false;

        // AbsoluteUri is the normalized absolute form, so an extra query, fragment, user-info, or
        // a different scheme or host makes it differ from the constant.
        return string.Equals(
            uri.AbsoluteUri,
            CatalogUrl,
            StringComparison.Ordinal);
    }

    // ---------------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------------

    private static string Sha256Hex(ReadOnlySpan<byte> value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Deletes a single file if it exists and ignores I/O and permission errors; used only for the
    /// cache file and its temporary files.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { /* best-effort cleanup */ }
        catch (UnauthorizedAccessException) { /* best-effort cleanup */ }
    }
}
