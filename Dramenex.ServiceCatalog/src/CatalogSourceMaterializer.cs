/*
 * Turns a catalog source description into a local directory to scan, choosing by Kind among an
 * in-place local folder, a zip copied or downloaded then extracted, a hosted catalog snapshot, or
 * a shallow git clone or fetch. Zip and git results both live at _cacheRoot/<source.Id>, so
 * sources sharing an Id reuse or wipe the same directory. Every result except the hosted snapshot
 * passes through ApplySubfolder, which narrows it to a subfolder that must stay inside the root.
 * Git descriptions are validated before any process starts, and zip input is size-, count- and
 * path-checked while it is downloaded and extracted.
 */
using System.IO.Compression;

namespace Dramenex.ServiceCatalog;

public sealed class CatalogSourceMaterializer : ICatalogSourceMaterializer
{
    // Caps on a downloaded extension-catalog zip and on its extracted size. A hostile or
    // compromised catalog endpoint could otherwise serve an unbounded stream (disk/RAM fill) or a
    // zip-bomb. The catalog is JSON metadata, so 256 MB compressed and 512 MB extracted are far
    // above any legitimate catalog. Fail-closed: the extract/copy aborts once a cap is crossed.
    private const long MaxCatalogZipBytes = 256L * 1024 * 1024; // 256 MB compressed
    private const long MaxExtractedCatalogBytes = 512L * 1024 * 1024; // 512 MB extracted (zip-bomb guard)
    /// <summary>
    /// Counted per archive entry, including directory entries, before they are skipped.
    /// </summary>
    private const int MaxExtractedCatalogEntries = 20_000;
    // Absolute wall-clock cap on downloading the zip, enforced in addition to the HTTP timeouts so a
    // slow-loris endpoint cannot trickle bytes and stall the refresh indefinitely.
    private static readonly TimeSpan CatalogZipDownloadTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Parent of each per-source working directory and of the temporary &lt;Id&gt;.zip copy.
    /// </summary>
    private readonly string _cacheRoot;
    private readonly IGitCommandRunner _git;
    private readonly HttpClient _http;
    private readonly HostedCatalogDiscoveryClient _hostedCatalog;

    public CatalogSourceMaterializer(string cacheRoot, IGitCommandRunner? git = null, HttpClient? http = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
        _cacheRoot = cacheRoot;
        // Defaults are created only when the caller injects nothing.
        _git = git ?? new ProcessGitCommandRunner();
        _http = http ?? new HttpClient();
        // The hosted client shares the same cache root.
        _hostedCatalog = new HostedCatalogDiscoveryClient(cacheRoot, http, null, null);
    }

    public async Task<CatalogSourceCheckout> MaterializeAsync(CatalogSource source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        // "auto" takes this branch only when the URL resolves as a local path; any other "auto"
        // value falls through every later check and is rejected as an unsupported kind.
        if (source.Kind == "localFolder" || (source.Kind == "auto" && TryResolveLocalPath(source.Url, out _)))
        {
            if (!TryResolveLocalPath(source.Url, out var localPath))
                throw new DirectoryNotFoundException($"Catalog source folder does not exist: {source.Url}");
            if (!Directory.Exists(localPath))
                throw new DirectoryNotFoundException($"Catalog source folder does not exist: {localPath}");
            // The folder is scanned in place; nothing is copied into the cache.
            return ApplySubfolder(new CatalogSourceCheckout(source, localPath, "Scanned local folder."));
        }

        if (source.Kind == "zip")
        {
            var path = await ExtractZipAsync(source, source.Url, ct).ConfigureAwait(false);
            return ApplySubfolder(new CatalogSourceCheckout(source, path, "Extracted extension catalog zip."));
        }

        if (source.Kind == "hostedCatalog")
        {
            // Branch and subfolder are rejected rather than silently ignored, and this result
            // skips ApplySubfolder.
            if (!string.IsNullOrWhiteSpace(source.Branch) || !string.IsNullOrWhiteSpace(source.Subfolder))
                throw new InvalidOperationException("Hosted catalog API sources do not support a branch or subfolder.");
            var snapshot = await _hostedCatalog.GetSnapshotAsync(source.Url, ct).ConfigureAwait(false);
            // The snapshot supplies an explicit manifest path for each entry in addition to its
            // root directory.
            return new CatalogSourceCheckout(source, snapshot.RootDirectory, "Fetched hosted extension catalog metadata.")
            {
                ManifestPaths = snapshot.Entries.Select(entry => entry.ManifestPath).ToArray()
            };
        }

        if (source.Kind != "git")
            throw new InvalidOperationException($"Unsupported catalog source kind '{source.Kind}'.");

        // Harden the git source description before it ever reaches the git process.
        ValidateGitSource(source);

        Directory.CreateDirectory(_cacheRoot);
        // The source Id is used as-is as the directory name under the cache root.
        var target = Path.Combine(_cacheRoot, source.Id);

        // An existing checkout is reused: fetch with prune, switch branch if one is set, then
        // fast-forward only, so a diverged local branch makes git fail instead of merging.
        if (Directory.Exists(Path.Combine(target, ".git")))
        {
            await _git.RunAsync(new[] { "-C", target, "fetch", "--prune" }, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(source.Branch))
                await _git.RunAsync(new[] { "-C", target, "checkout", source.Branch }, ct).ConfigureAwait(false);
            await _git.RunAsync(new[] { "-C", target, "pull", "--ff-only" }, ct).ConfigureAwait(false);
            return ApplySubfolder(new CatalogSourceCheckout(source, target, "Fetched latest package metadata."));
        }

        // A leftover directory without .git, for example one produced by a zip source with the
        // same Id, is removed because git clone refuses a non-empty target.
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);

        // Depth 1 fetches only the latest commit, which is all the metadata scan needs.
        var cloneArgs = new List<string> { "clone", "--depth", "1" };
        if (!string.IsNullOrWhiteSpace(source.Branch))
            cloneArgs.AddRange(["--branch", source.Branch]);
        // Prepend `--` so that, even though the URL is also hardened above, the positional
        // arguments cannot be re-parsed as git options.
        cloneArgs.Add("--");
        cloneArgs.Add(source.Url);
        cloneArgs.Add(target);

        // For branch "main" the runner receives: clone --depth 1 --branch main -- <url> <target>.
        await _git.RunAsync(cloneArgs, ct).ConfigureAwait(false);

        return ApplySubfolder(new CatalogSourceCheckout(source, target, "Cloned package metadata."));
    }

    /// <summary>
    /// Rejects a git source description that could smuggle git options or a dangerous transport into the clone.
    /// A catalog source URL/branch beginning with '-' would otherwise be parsed by git as an option
    /// (e.g. <c>--upload-pack=/evil</c>), even in argument list form. Combined with the <c>--</c> separator,
    /// this is defence in depth; either layer alone should reject these inputs.
    /// </summary>
    private static void ValidateGitSource(CatalogSource source)
    {
        RejectOptionLike(source.Url, "Catalog source URL");
        RejectDangerousTransport(source.Url);
        if (!string.IsNullOrWhiteSpace(source.Branch))
            RejectOptionLike(source.Branch, "Catalog source branch");
    }

    private static void RejectOptionLike(string value, string what)
    {
        if (value.StartsWith('-'))
            throw new InvalidOperationException($"{what} must not start with '-': {value}");
    }

    private static void RejectDangerousTransport(string url)
    {
        // Leading whitespace is trimmed so it cannot hide the prefix, and the match ignores case.
        var trimmed = url.TrimStart();
        if (trimmed.StartsWith("ext::", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("file::", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Catalog source URL uses a disallowed git transport: {url}");
        }
    }

    private static CatalogSourceCheckout ApplySubfolder(CatalogSourceCheckout checkout)
    {
        var subfolder = checkout.Source.Subfolder;
        if (string.IsNullOrWhiteSpace(subfolder))
            return checkout;

        var root = Path.GetFullPath(checkout.LocalPath);
        // Leading separators are stripped because Path.Combine would otherwise discard the root
        // when given "/docs"; "/docs" becomes <root>/docs.
        var path = Path.GetFullPath(Path.Combine(root, subfolder.Trim().TrimStart('/', '\\')));
        var relative = Path.GetRelativePath(root, path);
        // With root /cache/a and subfolder "../b", the path resolves to /cache/b and the relative
        // form "../b" is rejected; a fully qualified relative result means a different drive on
        // Windows.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathFullyQualified(relative))
            throw new InvalidOperationException($"Catalog source subfolder escapes the source root: {subfolder}");
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"Catalog source subfolder does not exist: {subfolder}");

        // The record copy keeps the source and appends the subfolder note to the existing message.
        return checkout with { LocalPath = path, FriendlyMessage = checkout.FriendlyMessage + $" Scanned subfolder '{subfolder}'." };
    }

    private async Task<string> ExtractZipAsync(CatalogSource source, string zipSource, CancellationToken ct)
    {
        Directory.CreateDirectory(_cacheRoot);
        var target = Path.Combine(_cacheRoot, source.Id);
        var zipPath = Path.Combine(_cacheRoot, $"{source.Id}.zip");
        // Stale output from a previous run is removed first so old files cannot mix with the new
        // extraction.
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        // Local resolution is tried before the URL check so file: URIs and plain paths are copied
        // rather than downloaded.
        if (TryResolveLocalPath(zipSource, out var localZip))
        {
            if (!File.Exists(localZip))
                throw new FileNotFoundException($"Catalog zip does not exist: {localZip}", localZip);
            File.Copy(localZip, zipPath);
        }
        else if (Uri.TryCreate(zipSource, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            await DownloadCappedAsync(uri, zipPath, ct).ConfigureAwait(false);
        }
        else
        {
            throw new InvalidOperationException($"Catalog zip source is not a local file or HTTP URL: {zipSource}");
        }

        // The archive copy stays at <Id>.zip until the next run for this source deletes it.
        SafeExtractZip(zipPath, target);
        return target;
    }

    private static void SafeExtractZip(string archivePath, string destinationDirectory)
    {
        var destinationRoot = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(destinationRoot);

        using var archive = ZipFile.OpenRead(archivePath);

        long totalUncompressed = 0;
        var entryCount = 0;
        foreach (var entry in archive.Entries)
        {
            // The entry cap is checked before anything else, so an archive listing many entries
            // fails without extracting any of them.
            if (++entryCount > MaxExtractedCatalogEntries)
                throw new InvalidDataException($"Catalog archive has too many entries (> {MaxExtractedCatalogEntries}).");
            // Directory entries produce no file; their folders are created on demand when a file
            // inside them is written.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                continue;

            // An entry named "../x" resolves outside destinationRoot and is rejected before any
            // write.
            var destination = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
            if (!IsInsideDirectory(destinationRoot, destination))
                throw new InvalidDataException($"Catalog archive entry '{entry.FullName}' escapes the extraction directory.");

            // For archives built on Unix, the high 16 bits of ExternalAttributes hold the file
            // mode, whose type field identifies a link.
            var mode = entry.ExternalAttributes >> 16;
            if ((mode & 0xF000) == 0xA000) // Symbolic link
                throw new InvalidDataException($"Catalog archive entry '{entry.FullName}' is a symlink, which is not allowed.");

            // The running total uses each entry's recorded uncompressed length and is checked
            // before that entry is written.
            totalUncompressed += entry.Length;
            if (totalUncompressed > MaxExtractedCatalogBytes)
                throw new InvalidDataException($"Catalog archive expands beyond the {MaxExtractedCatalogBytes}-byte cap (zip-bomb guard).");

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
        }
    }

    private static bool IsInsideDirectory(string root, string path)
    {
        // A trailing separator is added to both sides so /cache/ab is not taken as inside
        // /cache/a, while the root itself still counts as inside.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // Comparison ignores case on Windows and macOS, whose default file systems are
        // case-insensitive.
        return normalizedPath.StartsWith(normalizedRoot, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private async Task DownloadCappedAsync(Uri uri, string zipPath, CancellationToken ct)
    {
        // The linked source cancels when either the caller's token fires or the five-minute cap
        // elapses; both surface as OperationCanceledException.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(CatalogZipDownloadTimeout);
        var downloadCt = timeoutCts.Token;

        // ResponseHeadersRead returns before the body is buffered, so the counting loop below sees
        // every byte.
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, downloadCt).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Reject an honestly-declared oversize body up front (cheapest win for a bandwidth cap).
        if (response.Content.Headers.ContentLength is { } declared && declared > MaxCatalogZipBytes)
            throw new InvalidOperationException($"Catalog zip download exceeds the {MaxCatalogZipBytes}-byte limit (declared {declared} bytes).");

        await using var body = await response.Content.ReadAsStreamAsync(downloadCt).ConfigureAwait(false);
        await using var output = File.Create(zipPath);
        // Stream to disk with a running byte counter rather than ReadAsByteArrayAsync, so a
        // body with no/false Content-Length still cannot allocate or write past the cap.
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, downloadCt).ConfigureAwait(false)) > 0)
        {
            // The count is checked before writing, so the file never holds more than the cap:
            // exactly 256 MB passes, one more byte throws.
            total += read;
            if (total > MaxCatalogZipBytes)
                throw new InvalidOperationException($"Catalog zip download exceeds the {MaxCatalogZipBytes}-byte limit.");
            await output.WriteAsync(buffer.AsMemory(0, read), downloadCt).ConfigureAwait(false);
        }
    }

    private static bool TryResolveLocalPath(string value, out string localPath)
    {
        // file: URIs become a full local path.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            localPath = Path.GetFullPath(uri.LocalPath);
            return true;
        }

        // Other strings are treated as paths only if the heuristic below accepts them.
        if (LooksLikeLocalPath(value))
        {
            localPath = Path.GetFullPath(ExpandUserPath(value));
            return true;
        }

        // An empty path with false means "not local", letting callers try git or HTTP handling.
        localPath = "";
        return false;
    }

    private static bool LooksLikeLocalPath(string value)
        => Path.IsPathFullyQualified(value)
           || value.StartsWith(".", StringComparison.Ordinal)
           || value.StartsWith("~", StringComparison.Ordinal)
           || value.Contains('\\', StringComparison.Ordinal)
           || Directory.Exists(value)
           || (!(Uri.TryCreate(value, UriKind.Absolute, out var uri) && !uri.IsFile)
               && value.Contains('/', StringComparison.Ordinal)
               && !value.Contains("://", StringComparison.Ordinal)
               && !value.StartsWith("git@", StringComparison.OrdinalIgnoreCase));

    private static string ExpandUserPath(string path)
    {
        if (!path.StartsWith("~", StringComparison.Ordinal))
            return path;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // "~" alone maps to the home folder; "~/x" drops its first two characters and becomes
        // <home>/x.
        return path.Length == 1 ? home : Path.Combine(home, path[2..].TrimStart('/', '\\'));
    }
}
