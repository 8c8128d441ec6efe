/*
 * Scans every module-install-state.json found at any depth under homeDir/modules and answers two
 * questions about a module id and package digest: whether a record that is not uninstalled has
 * that digest as its package or active digest, and which lifecycle label that record is in. Both
 * methods do their work synchronously and return completed tasks. Files that cannot be read or
 * parsed are skipped. For the lifecycle, the first matching record in enumeration order decides
 * the answer, and the code does not fix that order.
 */
using Dramenex.Auth;
using Dramenex.ServiceCatalog;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>A local-module install reads this to decide whether it is a rollback to an already installed version or
/// a fresh release, and which lifecycle state that installed version is in.</summary>
public sealed class ModuleInstallPackageDigestLookup : IInstalledPackageDigestLookup
{
    private string homeDir;

    public ModuleInstallPackageDigestLookup(string homeDir) { this.homeDir = homeDir; }

    public Task<bool> IsDigestInstalledAsync(string packageId, string packageDigest, CancellationToken cancellationToken = default)
    {
        // A blank id or digest answers false before the disk is touched.
        if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(packageDigest)) return Task.FromResult(false);
        string modulesDir = Path.Combine(homeDir, "modules");
        if (!Directory.Exists(modulesDir)) return Task.FromResult(false);
        // Records are matched on the ModuleId stored inside each file, not on the folder name. Ids
        // are compared ignoring case, while digests are compared ordinally.
        foreach (string file in Directory.EnumerateFiles(modulesDir, "module-install-state.json", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryRead(file, out ModuleInstallState? state) || state is null) continue;
            if (string.Equals(state.Status, "uninstalled", StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(state.ModuleId, packageId, StringComparison.OrdinalIgnoreCase)) continue;
            // A match on either the staged package digest or the active digest counts as
            // installed.
            if (string.Equals(state.PackageDigest, packageDigest, StringComparison.Ordinal)
                || string.Equals(state.ActiveDigest, packageDigest, StringComparison.Ordinal)) return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    public Task<string> GetLifecycleAsync(string packageId, string packageDigest, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(packageDigest)) return Task.FromResult("missing");
        string modulesDir = Path.Combine(homeDir, "modules");
        if (!Directory.Exists(modulesDir)) return Task.FromResult("missing");
        foreach (string file in Directory.EnumerateFiles(modulesDir, "module-install-state.json", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryRead(file, out ModuleInstallState? state) || state is null) continue;
            if (!string.Equals(state.ModuleId, packageId, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(state.Status, "uninstalled", StringComparison.OrdinalIgnoreCase)) continue;
            bool sameDigest = string.Equals(state.PackageDigest, packageDigest, StringComparison.Ordinal);
            bool activeDigest = string.Equals(state.ActiveDigest, packageDigest, StringComparison.Ordinal);
            // A record for the right module whose two digests both differ from the request is
            // skipped, and the scan moves on to later files.
            if (!sameDigest && !activeDigest) continue;
            // Checks run in precedence order: quarantine, then disabled, then superseded. Example:
            // if PackageDigest equals the request, ActiveDigest is another value and the status is
            // neither quarantined nor disabled, the result is "superseded".
            if (state.Quarantine.Quarantined || string.Equals(state.Status, "quarantined", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult("quarantined");
            if (string.Equals(state.Status, "disabled", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult("disabled");
            if (!string.IsNullOrWhiteSpace(state.ActiveDigest) && !string.Equals(state.ActiveDigest, packageDigest, StringComparison.Ordinal))
                return Task.FromResult("superseded");
            // A blank ActiveDigest means nothing is active yet, so the record counts as staged
            // even if its status could activate.
            if (ModuleInstallStatuses.IsInactive(state.Status) || string.IsNullOrWhiteSpace(state.ActiveDigest))
                return Task.FromResult("staged");
            // "active" needs both a status that permits activation and an ActiveDigest equal to
            // the requested digest.
            if (ModuleInstallStatuses.CanActivate(state.Status) && activeDigest)
                return Task.FromResult("active");
            return Task.FromResult("staged");
        }
        return Task.FromResult("missing");
    }

    /// <summary>
    /// Returns false on I/O, access or JSON errors, or when deserialization yields null. Any other
    /// exception propagates to the caller.
    /// </summary>
    private static bool TryRead(string path, out ModuleInstallState? state)
    {
        state = null;
        try
        {
            state = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(path));
            return state is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A malformed state file never authorizes anything.
            return false;
        }
    }
}
