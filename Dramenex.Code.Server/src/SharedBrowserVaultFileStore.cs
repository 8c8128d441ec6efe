namespace Dramenex.Code.Server;

/// <summary>
/// The local browser profile vault document, kept as the JSON text it was written with in
/// &lt;home&gt;/browser-vault.json. Writes go through a temporary file and a rename, so a reader
/// never sees half a document.
/// </summary>
internal sealed class SharedBrowserVaultFileStore(string homeDir)
{
    private readonly string _path = Path.Combine(Path.GetFullPath(homeDir), "browser-vault.json");
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Null when nothing has been stored yet.</summary>
    public async Task<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return File.Exists(_path)
                ? await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false)
                : null;
        }
        finally { _gate.Release(); }
    }

    public async Task WriteAsync(string json, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(json);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            await File.WriteAllTextAsync(temporary, json, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, _path, overwrite: true);
        }
        finally { _gate.Release(); }
    }
}
