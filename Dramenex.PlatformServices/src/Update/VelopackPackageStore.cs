using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;

namespace Dramenex.PlatformServices.Update;

/// <summary>
/// Dramenex's Velopack-backed <see cref="IPackageStore"/> implementation.
/// Delegates the underlying Velopack operations (locating the current
/// install, reading the on-disk full package) to the SDK's
/// <see cref="IVelopackLocator"/>; implements the bookkeeping the SDK
/// doesn't have an opinion on ("retained good" + "bad list").
///
/// <para><b>Disk layout under <c>HomeDir</c>:</b></para>
/// <code>
///   {HomeDir}/updates/retained-good/    &lt;- the last full package snapshotted
///                                           as good, kept around as a
///                                           rollback target.
/// </code>
/// <para>The bad list lives in <see cref="ILaunchLedger.Blacklist"/>.</para>
///
/// <para>This class does NOT toggle the active package; that's
/// <see cref="VelopackUpdateApplier.ApplyAsync"/>'s job. This class
/// only owns the "if the new release lights up broken, we have somewhere
/// to go back to" data layer.</para>
/// </summary>
public sealed class VelopackPackageStore : IPackageStore
{
    private readonly IVelopackLocator _locator;
    private readonly ILaunchLedger _ledger;
    private readonly string _retainedGoodDir;
    private readonly ILogger _log;

    /// <summary>Construct the package store. `retainedGoodDir` defaults
    /// to `{HomeDir}/updates/retained-good/`.</summary>
    public VelopackPackageStore(
        IVelopackLocator locator,
        ILaunchLedger ledger,
        string? retainedGoodDir = null,
        ILogger<VelopackPackageStore>? logger = null)
    {
        _locator = locator ?? throw new ArgumentNullException(nameof(locator));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        // Only null selects the default. An explicit path is used as given.
        _retainedGoodDir = retainedGoodDir
            ?? Path.Combine(RuntimeHomePaths.HomeDir, "updates", "retained-good");
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<VelopackPackageStore>.Instance;

        // A fresh process rehydrates the retained slot's on-disk package
        // into the rollback fields: the newest full .nupkg in
        // `updates/retained-good/`.
        try
        {
            if (Directory.Exists(_retainedGoodDir))
            {
                // Newest retained package by LastWriteTimeUtc. The set may
                // be empty (no snapshot yet), in which case auto-revert is
                // unavailable until a snapshot.
                var newest = Directory.EnumerateFiles(_retainedGoodDir, "*.nupkg")
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (newest is not null)
                {
                    // Identity preflight: only a full package of this
                    // installation's AppId is accepted as a rollback target.
                    var retainedPackage = VelopackAsset.FromNupkgNoChecksum(newest.FullName);
                    if (retainedPackage.PackageId != _locator.AppId ||
                        retainedPackage.Type != VelopackAssetType.Full)
                    {
                        // The throw lands in the catch below, so a foreign or non-full package
                        // leaves both retained properties null instead of failing construction.
                        throw new InvalidDataException(
                            "Retained package identity differs from this installation.");
                    }
                    // Set only after the identity check passes, so path and version always
                    // describe the same file.
                    RetainedGoodPackagePath = newest.FullName;
                    RetainedGoodVersion = retainedPackage.Version.ToString();
                    _log.LogInformation(
                        "Rehydrated retained-good package {Version} from {Path}.",
                        RetainedGoodVersion ?? "(unknown)", newest.FullName);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Rehydrating the retained-good slot failed; auto-revert unavailable until the next snapshot.");
        }
    }

    /// <summary>Live current version, read from the Velopack locator on
    /// each access.</summary>
    public string CurrentVersion => _locator.CurrentlyInstalledVersion?.ToString() ?? "0.0.0";

    /// <summary>Version of the retained-good package; populated by the
    /// constructor's scan and by <see cref="TrySnapshotCurrentGood"/>.</summary>
    public string? RetainedGoodVersion { get; private set; }

    /// <summary>Path to the retained-good .nupkg — populated by the
    /// constructor's scan plus refreshed on each
    /// <see cref="TrySnapshotCurrentGood"/>.</summary>
    public string? RetainedGoodPackagePath { get; private set; }

    /// <inheritdoc />
    public bool TrySnapshotCurrentGood()
    {
        string? packagesDir = _locator.PackagesDir;
        if (string.IsNullOrWhiteSpace(packagesDir))
        {
            _log.LogWarning("No Velopack PackagesDir is available; cannot retain the current package for rollback.");
            return false;
        }

        // Snapshot the CURRENT installed version's full package (the one
        // to fall back to if the next update fails), falling back to the
        // latest local full package.
        string? current = _locator.CurrentlyInstalledVersion?.ToString();
        // Requires a matching version string and a -full.nupkg name so a delta package is never
        // retained. If there is none, the latest local full package is used, which may be a
        // different version from the one installed.
        var asset = _locator.GetLocalPackages()
                .FirstOrDefault(a =>
                    current is not null
                    && string.Equals(a.Version?.ToString(), current, StringComparison.Ordinal)
                    && a.FileName.EndsWith("-full.nupkg", StringComparison.OrdinalIgnoreCase))
            ?? _locator.GetLatestLocalFullPackage();
        if (asset is null)
        {
            _log.LogWarning("No local full package is available to retain for rollback.");
            return false;
        }

        string packagePath = Path.Combine(packagesDir, asset.FileName);
        if (!File.Exists(packagePath))
        {
            _log.LogWarning("Local full package {Package} is missing; cannot retain it for rollback.", packagePath);
            return false;
        }

        // Older snapshots are removed so the newest-by-write-time scan in the constructor finds
        // this one. Delete errors are ignored so a locked file does not block the snapshot.
        Directory.CreateDirectory(_retainedGoodDir);
        // Remove the previous retained-good packages so snapshots don't
        // accumulate.
        foreach (string existing in Directory.EnumerateFiles(_retainedGoodDir, "*.nupkg"))
        {
            try { File.Delete(existing); } catch { /* best-effort */ }
        }
        string retainedNupkgPath = Path.Combine(_retainedGoodDir, asset.FileName);
        // overwrite covers a same-named file whose delete failed above.
        File.Copy(packagePath, retainedNupkgPath, overwrite: true);

        RetainedGoodVersion = asset.Version.ToString();
        RetainedGoodPackagePath = retainedNupkgPath;

        _log.LogInformation(
            "Snapshotted retained-good package {Version} → {Path}",
            RetainedGoodVersion, retainedNupkgPath);
        return true;
    }

    /// <inheritdoc />
    public void EvictPackage(string version)
    {
        string? packagesDir = _locator.PackagesDir;
        if (packagesDir is null)
        {
            _log.LogError("Cannot evict {Version}: Velopack PackagesDir is unavailable.", version);
            return;
        }

        // Remove every local .nupkg of the given version.
        foreach (var asset in _locator.GetLocalPackages())
        {
            // An exact ordinal string match, so "1.2" and "1.2.0" count as different versions.
            if (!string.Equals(asset.Version.ToString(), version, StringComparison.Ordinal))
                continue;

            string packagePath = Path.Combine(packagesDir, asset.FileName);
            try
            {
                // Only files under PackagesDir are removed. The retained-good copy lives elsewhere
                // and survives eviction.
                if (File.Exists(packagePath)) File.Delete(packagePath);
                _log.LogWarning("Evicted bad package {Version} ({Path})", version, packagePath);
            }
            catch (Exception ex)
            {
                // A failed delete is logged and the loop continues with the remaining packages of
                // that version.
                _log.LogError(ex, "Failed to evict package {Version}", version);
            }
        }
    }

    /// <inheritdoc />
    public bool HasPackage(string version)
        => _locator.GetLocalPackages().Any(
            a => string.Equals(a.Version.ToString(), version, StringComparison.Ordinal));

    /// <inheritdoc />
    public string? ResolveLatestLocalPackageVersion()
        => _locator.GetLatestLocalFullPackage()?.Version.ToString();

    /// <inheritdoc />
    public void Blacklist(string version)
        => _ledger.Blacklist(version);

    /// <inheritdoc />
    public bool IsBlacklisted(string version)
        => _ledger.IsBlacklisted(version);
}
