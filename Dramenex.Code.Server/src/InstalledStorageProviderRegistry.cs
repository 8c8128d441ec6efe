/*
 * Builds the list of storage providers by merging built-in descriptors with those declared in the
 * manifests of installed modules found under the home directory's modules folder. ListProviders
 * caches the merged list for five seconds under a lock and rescans after that. FindProvider and
 * IsInstalledProvider resolve ids against this list through ProviderCollisionPolicy. Scanning
 * reads each module's install state, skips modules that are unusable or inactive, and loads the
 * manifest from the path in the state or from a file next to the state file.
 */
using System.Text.Json;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed class InstalledStorageProviderRegistry
{
  private readonly string _modulesRoot;
  private const long CacheTtlMs = 5000;
  private IReadOnlyList<StorageProviderContribution>? _cachedProviders;
  private long _cacheBuiltAtMs;
  private readonly object _cacheLock = new();

  public InstalledStorageProviderRegistry(string homeDir)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
    _modulesRoot = Path.Combine(homeDir, "modules");
  }

  public IReadOnlyList<StorageProviderContribution> ListProviders()
  {
    lock (_cacheLock)
    {
      // TickCount64 counts milliseconds since system start, so changes to the wall clock don't
      // affect expiry. For example, a list built at 10000 is returned at 14999 (difference 4999)
      // and rebuilt at 15000.
      if (_cachedProviders != null && Environment.TickCount64 - _cacheBuiltAtMs < CacheTtlMs)
        return _cachedProviders;
      var result = ScanProviders();
      _cachedProviders = result;
      _cacheBuiltAtMs = Environment.TickCount64;
      return result;
    }
  }

  private IReadOnlyList<StorageProviderContribution> ScanProviders()
  {
    // Keys compare without regard to case, so a later built-in with the same Id in another case
    // replaces the earlier one.
    var builtIns = new Dictionary<string, StorageProviderContribution>(StringComparer.OrdinalIgnoreCase);
    foreach (var contribution in BuiltInStorageDescriptors.Contributions)
      builtIns[contribution.Id] = contribution;

    var providersById = new Dictionary<string, StorageProviderContribution>(StringComparer.OrdinalIgnoreCase);
    if (Directory.Exists(_modulesRoot))
    {
      foreach (var statePath in EnumerateInstallStatePaths())
      {
        var state = TryReadState(statePath);
        // Any unreadable state, empty module id, or excluded status or quarantine flag drops the
        // module without an error.
        if (state is null
            || string.IsNullOrWhiteSpace(state.ModuleId)
            || ModuleInstallStatuses.IsInactive(state.Status)
            || ModuleInstallStatuses.IsDisabledOrQuarantined(state.Status)
            || string.Equals(state.Status, "uninstalled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state.Status, "start-blocked", StringComparison.OrdinalIgnoreCase)
            || state.Quarantine.Quarantined
            || InstalledManifestOfRecord.IsRequired(state))
          continue;

        var manifestPath = ResolveManifestPath(statePath, state);
        if (manifestPath == null)
          continue;
        ModuleManifest manifest;
        // The async reader is waited on synchronously, and any exception, including a malformed
        // manifest, only skips this module.
        try { manifest = ModuleManifestReader.ReadFileAsync(manifestPath).GetAwaiter().GetResult(); }
        catch { continue; }
        if (!ModuleManifestCompatibility.IsSupportedProtocolVersion(manifest))
          continue;

        foreach (var provider in StorageProviderContributionReader.Read(manifest, state.ModuleId))
        {
          // An installed provider whose Id matches a built-in is kept only if the policy allows
          // the overlay, and the built-in stays in the result either way.
          if (builtIns.TryGetValue(provider.Id, out var existing)
              && !ProviderCollisionPolicy.AllowsInstalledStorageOverlay(existing, provider))
            continue;
          // TryAdd keeps the first module's provider for a repeated Id, and the sorted state paths
          // make that choice repeatable.
          providersById.TryAdd(provider.Id, provider);
        }
      }
    }

    // Sorting by Label, then Id, then Origin gives a stable order even when labels are equal.
    return builtIns.Values.Concat(providersById.Values)
      .OrderBy(provider => provider.Label, StringComparer.OrdinalIgnoreCase)
      .ThenBy(provider => provider.Id, StringComparer.OrdinalIgnoreCase)
      .ThenBy(provider => provider.Origin, StringComparer.OrdinalIgnoreCase)
      .ToArray();
  }

  public StorageProviderContribution? FindProvider(string? providerId)
  {
    return ProviderCollisionPolicy.ResolveStorage(providerId, ListProviders());
  }

  public bool IsInstalledProvider(string? providerId)
  {
    return FindProvider(providerId) != null;
  }

  private IEnumerable<string> EnumerateInstallStatePaths()
  {
    try
    {
      // Any error while walking the directory tree yields an empty result rather than a partial
      // one.
      return Directory.EnumerateFiles(_modulesRoot, "module-install-state.json", SearchOption.AllDirectories)
        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }
    catch
    {
      return [];
    }
  }

  private static ModuleInstallState? TryReadState(string statePath)
  {
    try
    {
      using var stream = ModuleInstallStateFile.OpenRead(statePath);
      return JsonSerializer.Deserialize<ModuleInstallState>(stream, JsonOptions);
    }
    catch
    {
      return null;
    }
  }

  private static string? ResolveManifestPath(string statePath, ModuleInstallState state)
  {
    // The manifest path recorded in the state is used only if that file still exists, and
    // otherwise the fixed file name in the state file's folder is tried.
    if (!string.IsNullOrWhiteSpace(state.ManifestPath) && File.Exists(state.ManifestPath))
      return state.ManifestPath;
    var installDir = Path.GetDirectoryName(statePath);
    if (string.IsNullOrWhiteSpace(installDir))
      return null;
    var fallback = Path.Combine(installDir, "dramenex.module.json");
    return File.Exists(fallback) ? fallback : null;
  }

  private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
