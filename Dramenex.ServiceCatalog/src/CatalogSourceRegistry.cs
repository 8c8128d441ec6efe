/*
 * Persists the list of catalog sources as one JSON document at a fixed path. Reads treat a
 * missing, empty or malformed file as an empty list, and writes go to a temporary file that then
 * replaces the registry. AddOrUpdateAsync and RemoveAsync each read the full list, change it in
 * memory, and save all of it back. A file read at schema version 1 has its default hosted source
 * rewritten in the returned list, and every save stamps version 2 so later reads leave sources
 * unchanged.
 */
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

public sealed record CatalogSourceRegistryState(
    [property: System.Text.Json.Serialization.JsonPropertyName("sources")]
    IReadOnlyList<CatalogSource> Sources)
{
    /// <summary>
    /// The default of 1 means a file without this property deserializes as version 1 and gets the
    /// migration.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;
}

public sealed class CatalogSourceRegistry
{
    private readonly string _path;

    public CatalogSourceRegistry(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public async Task<IReadOnlyList<CatalogSource>> ReadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
            return [];

        try
        {
            await using var stream = File.OpenRead(_path);
            // An empty file would make the deserializer throw, so it is handled here as an empty
            // registry.
            if (stream.Length == 0)
                return [];
            var state = await JsonSerializer.DeserializeAsync<CatalogSourceRegistryState>(stream, ControlPlane.ControlPlaneJson.Options, ct).ConfigureAwait(false);

            // Migrate the hosted catalog source to its own domain exactly once: an existing
            // installation's default hosted source moves to the new public catalog endpoint, while the
            // schema marker prevents an admin's later change from being reverted on every read.
            if (state is not null && state.SchemaVersion == 1)
            {
                // The rewrite is applied only in memory; the file stays at version 1, and the
                // rewrite repeats on every read until the next save.
                return state.Sources.Select(source =>
                    source.Kind == "hostedCatalog" &&
                    string.Equals(source.Url.TrimEnd('/'), "https://extend.catalog.example", StringComparison.OrdinalIgnoreCase)
                        ? source with
                        {
                            Id = "dramenex-public-catalog",
                            Url = "https://api.catalog.example/v1/extensions/catalog",
                            LastChecked = null,
                            Status = CatalogSourceStatus.Unknown,
                            StatusMessage = null
                        }
                        : source).ToArray();
            }

            // state is null when the file holds the JSON literal null.
            return state?.Sources ?? [];
        }
        catch (JsonException)
        {
            // Fail open: a corrupt/incompatible registry must not brick the whole service.
            // Treat it as empty.
            return [];
        }
    }

    public async Task SaveAsync(IReadOnlyList<CatalogSource> sources, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // Every save writes version 2, which stops the version-1 rewrite on later reads.
        var state = new CatalogSourceRegistryState(sources) { SchemaVersion = 2 };
        // Serializing into a side file first means a failed or cancelled write leaves the existing
        // registry file untouched.
        var tempPath = $"{_path}.tmp";
        await using (var stream = File.Create(tempPath))
            await JsonSerializer.SerializeAsync(stream, state, ControlPlane.ControlPlaneJson.Options, ct).ConfigureAwait(false);
        File.Move(tempPath, _path, overwrite: true);
    }

    public async Task<IReadOnlyList<CatalogSource>> AddOrUpdateAsync(CatalogSource source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        var sources = (await ReadAsync(ct).ConfigureAwait(false)).ToList();
        // Ids match here by exact ordinal comparison, replacing the entry in place so list order
        // is kept.
        var index = sources.FindIndex(candidate => candidate.Id == source.Id);
        if (index >= 0)
            sources[index] = source;
        else
            sources.Add(source);

        await SaveAsync(sources, ct).ConfigureAwait(false);
        return sources;
    }

    public async Task<IReadOnlyList<CatalogSource>> RemoveAsync(string sourceId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        // Removal matches Ids ignoring case, and the file is rewritten even when no entry matched.
        var sources = (await ReadAsync(ct).ConfigureAwait(false))
            .Where(source => !string.Equals(source.Id, sourceId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        await SaveAsync(sources, ct).ConfigureAwait(false);
        return sources;
    }
}
