/*
 * Maps extension components to engine-specific precompiled cache files under a per-package
 * directory and reports which are ready. CompileAsync checks each component's digest, works out
 * its cache path with CachePathFor, then either calls the injected compile delegate or, when no
 * delegate was given, checks whether the cache file already exists. Components with an invalid
 * digest add an error and get no ref. Any error makes the result unsuccessful, but the refs
 * gathered so far are still returned.
 */
using System.Security;

namespace Dramenex.ServiceCatalog;

public sealed record ExtensionCompiledCacheRef
{
    public string ComponentId { get; init; } = "";
    public string Digest { get; init; } = "";
    public string World { get; init; } = "";
    public string CacheDirectory { get; init; } = "";
    public string CachePath { get; init; } = "";
    /// <summary>
    /// Defaults to the engine id so a ref built without one still matches the file names
    /// CachePathFor produces.
    /// </summary>
    public string EngineId { get; init; } = ExtensionCompileCache.EngineCacheId;
    public bool Compiled { get; init; }
}

public sealed record ExtensionCompileCacheRequest(
    string PackageDigest,
    string CacheDirectory,
    IReadOnlyList<ExtensionCompileCacheComponent> Components);

public sealed record ExtensionCompileCacheResult(
    bool Succeeded,
    string CacheDirectory,
    IReadOnlyList<ExtensionCompiledCacheRef> Refs,
    IReadOnlyList<string> Errors);

public sealed class ExtensionCompileCache : IExtensionCompileCache
{
    /// <summary>
    /// Prefixes every cache file name, so changing it sends lookups to new paths and leaves older
    /// .cwasm files unused.
    /// </summary>
    public const string EngineCacheId = "wasmtime-48.0.2-compat-epoch";

    /// <summary>
    /// Optional; without it the cache is only probed and nothing is compiled.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<bool>>? _compileWasm;

    public ExtensionCompileCache(
        Func<string, string, CancellationToken, Task<bool>>? compileWasm = null)
    {
        _compileWasm = compileWasm;
    }

    public static string CacheDirectoryFor(string modulesRoot, string packageDigest)
    {
        var digest = PackageDigest.Parse(packageDigest);
        // Parsing first rejects malformed digests, and only the hex form reaches the path, e.g.
        // <modulesRoot>/.compile-cache/<hex>.
        return Path.GetFullPath(Path.Combine(modulesRoot, ".compile-cache", digest.Hex));
    }

    public static string CachePathFor(string cacheDirectory, string componentDigest)
    {
        var digest = PackageDigest.Parse(componentDigest);
        // The result is <cacheDirectory>/<EngineCacheId>-<hex>.cwasm.
        return Path.GetFullPath(
            Path.Combine(cacheDirectory, $"{EngineCacheId}-{digest.Hex}.cwasm"));
    }

    public async Task<ExtensionCompileCacheResult> CompileAsync(
        ExtensionCompileCacheRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var errors = new List<string>();
        var refs = new List<ExtensionCompiledCacheRef>();
        var cacheDir = Path.GetFullPath(request.CacheDirectory);
        Directory.CreateDirectory(cacheDir);

        foreach (var component in request.Components)
        {
            ct.ThrowIfCancellationRequested();
            // A digest passes if either check accepts it; Parse below then normalizes it, so
            // Digest in the ref is the parsed Value, not the caller's text.
            if (!PackageDigest.IsCanonical(component.Digest) &&
                !PackageDigest.TryParse(component.Digest, out _))
            {
                errors.Add($"Component '{component.ComponentId}' is missing a canonical digest.");
                continue;
            }
            var digestValue = PackageDigest.Parse(component.Digest);
            var digest = digestValue.Value;
            var cachePath = CachePathFor(cacheDir, digest);
            var compiled = false;

            if (IsWasmArtifact(component.ArtifactPath)
                && File.Exists(component.ArtifactPath)
                && _compileWasm is not null)
            {
                // The delegate receives the cache directory, not cachePath, and only its boolean
                // result is used; no check is made here that the file at cachePath appeared.
                compiled = await _compileWasm(component.ArtifactPath, cacheDir, ct).ConfigureAwait(false);
                if (!compiled)
                    errors.Add($"Compile-cache failed for component '{component.ComponentId}'.");
            }
            else if (IsWasmArtifact(component.ArtifactPath)
                && File.Exists(component.ArtifactPath))
            {
                // Probe-only mode: a component counts as compiled only if its cache file is
                // already present.
                compiled = File.Exists(cachePath);
            }

            refs.Add(new ExtensionCompiledCacheRef
            {
                ComponentId = component.ComponentId,
                Digest = digest,
                World = component.World,
                CacheDirectory = cacheDir,
                CachePath = cachePath,
                EngineId = EngineCacheId,
                Compiled = compiled || !IsWasmArtifact(component.ArtifactPath),
            });
        }

        return new ExtensionCompileCacheResult(
            errors.Count == 0,
            cacheDir,
            refs,
            errors);
    }

    /// <summary>
    /// Case-insensitive extension test; null, empty or whitespace paths count as not wasm.
    /// </summary>
    public static bool IsWasmArtifact(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && (path.EndsWith(".wasm", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".cwasm", StringComparison.OrdinalIgnoreCase));
}
