/*
 * Stores each bundle as one file under a root folder and maps a bundle id to its file name through
 * PathFor and Sanitize. Writes create the root folder on demand. Reads and deletes of a missing
 * bundle return null or do nothing rather than throwing.
 */
namespace Dramenex.Roaming;

/// <summary>
/// Local folder backend implementing <see cref="IReplicationBackend"/>; each bundle is stored
/// as one .glxbundle file.
/// </summary>
public sealed class FileSystemReplicationBackend : IReplicationBackend
{
    private readonly string rootDirectory;

    public FileSystemReplicationBackend(string rootDirectory) => this.rootDirectory = rootDirectory;

    public async Task PutAsync(string bundleId, Stream content, CancellationToken ct)
    {
        Directory.CreateDirectory(rootDirectory);
        // File.Create replaces any file already stored under the same id, so a second put of one
        // id overwrites the first.
        await using var file = File.Create(PathFor(bundleId));
        await content.CopyToAsync(file, ct).ConfigureAwait(false);
    }

    public Task<Stream?> GetAsync(string bundleId, CancellationToken ct)
    {
        var path = PathFor(bundleId);
        // The caller owns the returned stream and must dispose it.
        return Task.FromResult<Stream?>(File.Exists(path) ? File.OpenRead(path) : null);
    }

    public Task<IReadOnlyList<string>> ListAsync(CancellationToken ct)
    {
        // The root folder exists only after a first put, so an empty list is returned until then.
        if (!Directory.Exists(rootDirectory)) return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        // Names come back in sanitized form, which matches the original id only when that id had
        // no replaced characters.
        IReadOnlyList<string> files = Directory.EnumerateFiles(rootDirectory, "*.glxbundle")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrEmpty(name))
            .Cast<string>()
            .ToList();
        return Task.FromResult(files);
    }

    public Task DeleteAsync(string bundleId, CancellationToken ct)
    {
        var path = PathFor(bundleId);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string PathFor(string bundleId) => Path.Combine(rootDirectory, Sanitize(bundleId) + ".glxbundle");

    /// <summary>
    /// Each character other than a letter, digit, '-' or '_' becomes '_', so "a/b.c" maps to
    /// "a_b_c".
    /// </summary>
    private static string Sanitize(string id) =>
        new(id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
}
