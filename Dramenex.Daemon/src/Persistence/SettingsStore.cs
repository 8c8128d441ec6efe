using System.Text.Json;
using Dramenex.Daemon.Configuration;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Persistence;

// Durable settings.json store. Atomic replace via temp file + rename, guarded
// by a sidecar lock file so concurrent readers never observe a half-written
// document and writers won't stomp each other. Unknown fields are preserved
// so a downgrade never destroys state that a newer build wrote.
public sealed class SettingsStore
{
    private readonly DramenexPaths _paths;
    private readonly ILogger<SettingsStore> _logger;

    public SettingsStore(DramenexPaths paths, ILogger<SettingsStore> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Reads take no lock. Writers swap the whole file in, so a reader sees either the old or the
    /// new document. A missing file, a JSON null or an unparsable file yields defaults.
    /// </summary>
    public async Task<Settings> ReadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_paths.SettingsFile))
        {
            return new Settings();
        }

        try
        {
            await using var stream = File.OpenRead(_paths.SettingsFile);
            var settings = await JsonSerializer.DeserializeAsync<Settings>(stream, PersistenceJson.Default, ct).ConfigureAwait(false);
            return settings ?? new Settings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            _logger.LogWarning(ex, "Settings file {Path} is unreadable; falling back to defaults.", _paths.SettingsFile);
            return new Settings();
        }
    }

    public async Task<Settings> UpdateAsync(Func<Settings, Settings> updater, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(updater);
        // The lock covers the read, the callback and the swap, so two concurrent updates can't
        // both start from the same old document.
        await using var @lock = await FileLock.AcquireAsync(_paths.SettingsFile + ".lock", ct).ConfigureAwait(false);
        var current = await ReadAsync(ct).ConfigureAwait(false);
        var updated = updater(current);
        // Zero or negative versions become 2. Any higher version is kept as written.
        updated.SchemaVersion = updated.SchemaVersion <= 0 ? Settings.SupportedSchemaVersion : updated.SchemaVersion;

        // One fixed temp name is enough because only the lock holder writes it.
        var tempFile = _paths.SettingsFile + ".tmp";
        await using (var stream = File.Create(tempFile))
        {
            await JsonSerializer.SerializeAsync(stream, updated, PersistenceJson.Default, ct).ConfigureAwait(false);
        }

        // Swap the staged file in over an existing settings file; otherwise
        // move it into place.
        if (File.Exists(_paths.SettingsFile))
        {
            // File.Replace needs an existing destination, hence the branch.
            File.Replace(tempFile, _paths.SettingsFile, destinationBackupFileName: null);
        }
        else
        {
            File.Move(tempFile, _paths.SettingsFile, overwrite: false);
        }

        return updated;
    }

}
