/*
 * Finds every module-install-state.json under the host home's "modules" folder and turns the
 * records for one package id into either a verified InstalledPackage or a refusal with a reason
 * code. Resolve and ResolveDirectPredecessor each gather the readable records for the id and pick
 * the single activatable one through SelectActive. They then inspect the manifest of record and
 * run authority verification before the package is built from the verified record.
 * ListActivePackageIds calls Resolve for each id it finds, so it lists only ids that fully
 * resolve. Nothing is cached, so each call scans the disk again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.ControlPlane;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Resolves packages from the installed package records under a host's home directory.
///
/// <para>One package can have several installed versions, but only the one that is recorded active is
/// resolved. When none is active, or more than one is, the package is refused.</para>
/// </summary>
internal sealed class InstalledPackageDirectory : IInstalledPackageDirectory
{
    /// <summary>The package has no install record in the host home.</summary>
    public const string NotInstalled = "package_not_installed";

    /// <summary>The package is installed, but no installed version is active.</summary>
    public const string NotActive = "package_not_active";

    /// <summary>
    /// A package version is active, but it has no manifest of record to verify it from.
    /// </summary>
    public const string NotVerifiable = "package_not_verifiable";

    /// <summary>The installed package's manifest of record could not be verified.</summary>
    public const string AuthorityRefused = "manifest_authority_refused";

    /// <summary>More than one installed version is recorded active, so the intended package cannot be determined.</summary>
    public const string Ambiguous = "activation_ambiguous";

    /// <summary>
    /// Kept exactly as passed in; paths below are combined against this raw value, and only
    /// HostHomeDirectory turns it into a full path.
    /// </summary>
    private readonly string _homeDir;

    public InstalledPackageDirectory(string homeDir)
    {
        _homeDir = homeDir;
    }

    /// <summary>The full path of the host home this directory resolves packages from.</summary>
    public string HostHomeDirectory => Path.GetFullPath(_homeDir);

    /// <summary>
    /// The host instance identifier for this directory's home, created on first use.
    /// </summary>
    public Task<string> GetHostInstanceIdAsync(CancellationToken cancellationToken = default)
    {
        // Keyed on the raw home path, so the identity belongs to the folder rather than to this
        // object.
        return HostInstanceIdentity.GetOrCreateAsync(_homeDir, cancellationToken);
    }

    /// <summary>
    /// Returns the ids that Resolve accepts, sorted ordinally; if the modules folder is missing the
    /// list is empty rather than an error.
    /// </summary>
    public IReadOnlyList<string> ListActivePackageIds()
    {
        var modulesDir = Path.Combine(_homeDir, "modules");
        if (Directory.Exists(modulesDir) == false)
        {
            return Array.Empty<string>();
        }

        // Distinct compares ordinally but Resolve ignores case, so ids that differ only in case
        // are each listed, and each resolves against the records of both spellings.
        return Directory.EnumerateFiles(modulesDir, "module-install-state.json", SearchOption.AllDirectories)
            .Select(TryRead)
            .Where(state => state != null && string.IsNullOrWhiteSpace(state.ModuleId) == false)
            .Select(state => state!.ModuleId)
            .Distinct(StringComparer.Ordinal)
            .Where(packageId => Resolve(packageId).Package != null)
            .OrderBy(packageId => packageId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Refusals come back as values rather than exceptions; a blank id is treated as not installed.
    /// </summary>
    public InstalledPackageResolution Resolve(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId))
        {
            return InstalledPackageResolution.Refused(NotInstalled);
        }

        var modulesDir = Path.Combine(_homeDir, "modules");
        if (Directory.Exists(modulesDir) == false)
        {
            return InstalledPackageResolution.Refused(NotInstalled);
        }

        var installed = new List<(ModuleInstallState state, string installRoot)>();
        foreach (var statePath in Directory.EnumerateFiles(modulesDir, "module-install-state.json", SearchOption.AllDirectories))
        {
            var candidate = TryRead(statePath);
            // Unreadable or malformed state files are skipped rather than refusing the whole
            // package; the id match ignores case.
            if (candidate == null || string.Equals(candidate.ModuleId, packageId, StringComparison.OrdinalIgnoreCase) == false)
            {
                continue;
            }

            // The install root is the folder holding the state file; modulesDir is used only if
            // GetDirectoryName returns null.
            installed.Add((candidate, Path.GetDirectoryName(statePath) ?? modulesDir));
        }

        if (installed.Count == 0)
        {
            return InstalledPackageResolution.Refused(NotInstalled);
        }

        // SelectActive returns either a record or a refusal, so a null refusal guarantees a
        // record.
        var (activeRecord, refusal) = SelectActive(installed);
        if (refusal is not null)
        {
            return refusal;
        }

        var (state, installRoot) = activeRecord!.Value;

        // The recorded active digest must be the same as the recorded package digest.
        if (PackageDigest.TryParse(state.PackageDigest, out var recordedPackageDigest) == false
            || PackageDigest.TryParse(state.ActiveDigest, out var recordedActiveDigest) == false
            || recordedPackageDigest.Equals(recordedActiveDigest) == false)
        {
            // An unparsable digest and two digests that differ both give NotActive, with the code
            // that separates them from the no-active case.
            return InstalledPackageResolution.Refused(NotActive, code: "activation-digest-mismatch");
        }

        // Without a manifest of record there is nothing to verify the package against.
        if (InstalledManifestOfRecord.IsRequired(state) == false)
        {
            return InstalledPackageResolution.Refused(
                NotVerifiable,
                message: "The package has no manifest of record.");
        }

        // Inspect can block on the recorded state before the more costly Verify reads the install
        // root.
        var activation = InstalledManifestOfRecord.Inspect(state, installRoot);
        if (activation.Blocks)
        {
            return InstalledPackageResolution.Refused(AuthorityRefused, code: activation.Code, message: activation.Message);
        }

        try
        {
            // Verify, Build and Read may throw; the listed exception types become AuthorityRefused
            // with the exception message as the code, and any other type propagates to the caller.
            var verified = InstalledPackageAuthority.Verify(state, installRoot);
            var capabilities = InstalledPackageBundles.Build(verified);
            // The digest reported is the parsed value, not the raw recorded string.
            return new InstalledPackageResolution(new InstalledPackage(
                state.ModuleId,
                state.Version,
                recordedPackageDigest.Value,
                DeclaredContributionIds(verified),
                capabilities.Permissions,
                capabilities.InstallAccepted,
                InstalledConfigurationAssets.Read(verified),
                verified.Record.Json)
            {
                VerifiedAuthority = verified
            });
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or FileNotFoundException
            or IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            return InstalledPackageResolution.Refused(AuthorityRefused, code: exception.Message);
        }
    }

    /// <summary>
    /// Resolves the install that the active package was updated from, but only when the caller's
    /// activeDigest and sourceDigest match the active record exactly; any other pair is refused as
    /// source_digest_not_predecessor.
    /// </summary>
    public InstalledPackageResolution ResolveDirectPredecessor(
        string packageId,
        string activeDigest,
        string sourceDigest)
    {
        // The checks below compare digests as ordinal strings, so non-canonical input is refused
        // here instead of failing a comparison later.
        if (string.IsNullOrWhiteSpace(packageId)
            || PackageDigest.IsCanonical(activeDigest) == false
            || PackageDigest.IsCanonical(sourceDigest) == false)
        {
            return InstalledPackageResolution.Refused("source_digest_not_predecessor");
        }

        var modulesDir = Path.Combine(_homeDir, "modules");
        if (Directory.Exists(modulesDir) == false)
        {
            return InstalledPackageResolution.Refused(NotInstalled);
        }

        var installed = new List<(ModuleInstallState state, string installRoot)>();
        foreach (var statePath in Directory.EnumerateFiles(modulesDir, "module-install-state.json", SearchOption.AllDirectories))
        {
            var candidate = TryRead(statePath);
            if (candidate == null || string.Equals(candidate.ModuleId, packageId, StringComparison.OrdinalIgnoreCase) == false)
            {
                continue;
            }

            installed.Add((candidate, Path.GetDirectoryName(statePath) ?? modulesDir));
        }

        // The active record is the authority for the exact update transition: the predecessor named by
        // the request must be the recorded direct predecessor of the active package.
        var (activeRecord, activeRefusal) = SelectActive(installed);
        if (activeRefusal is not null)
        {
            return activeRefusal;
        }

        var active = activeRecord!.Value.state;
        // Example: the active record has PackageDigest and ActiveDigest A and
        // PreviousPackageDigest B. A request for (A, B) continues, while (A, C) or (D, B) is
        // refused.
        if (string.Equals(active.PackageDigest, activeDigest, StringComparison.Ordinal) == false
            || string.Equals(active.ActiveDigest, activeDigest, StringComparison.Ordinal) == false
            || string.Equals(active.PreviousPackageDigest, sourceDigest, StringComparison.Ordinal) == false)
        {
            return InstalledPackageResolution.Refused("source_digest_not_predecessor");
        }

        // The predecessor is matched by exact digest among all records for the id. Two records
        // with digest B give Ambiguous, and none gives NotInstalled.
        var matching = installed
            .Where(item => string.Equals(item.state.PackageDigest, sourceDigest, StringComparison.Ordinal))
            .ToArray();
        if (matching.Length != 1)
        {
            return InstalledPackageResolution.Refused(matching.Length == 0 ? NotInstalled : Ambiguous);
        }

        var (state, installRoot) = matching[0];
        // The predecessor does not have to be activatable, since it is normally the retired
        // version, but it must not be quarantined, disabled, start-blocked or uninstalled; status
        // strings are compared ignoring case.
        if (state.Quarantine.Quarantined
            || ModuleInstallStatuses.IsDisabledOrQuarantined(state.Status)
            || string.Equals(state.Status, "start-blocked", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state.Status, "uninstalled", StringComparison.OrdinalIgnoreCase))
        {
            return InstalledPackageResolution.Refused(
                "source_digest_unavailable",
                message: "The predecessor install is disabled, quarantined, or uninstalled.");
        }

        // Unlike Resolve, a missing manifest of record here is reported as AuthorityRefused, not
        // NotVerifiable.
        if (InstalledManifestOfRecord.IsRequired(state) == false)
        {
            return InstalledPackageResolution.Refused(
                AuthorityRefused,
                message: "The predecessor install has no manifest of record.");
        }

        var activation = InstalledManifestOfRecord.Inspect(state, installRoot);
        if (activation.Blocks)
        {
            return InstalledPackageResolution.Refused(AuthorityRefused, code: activation.Code, message: activation.Message);
        }

        try
        {
            var verified = InstalledPackageAuthority.Verify(state, installRoot);
            var capabilities = InstalledPackageBundles.Build(verified);
            // The package is reported under the requested sourceDigest, which the match above has
            // shown to equal the record's PackageDigest.
            return new InstalledPackageResolution(new InstalledPackage(
                state.ModuleId,
                state.Version,
                sourceDigest,
                DeclaredContributionIds(verified),
                capabilities.Permissions,
                capabilities.InstallAccepted,
                InstalledConfigurationAssets.Read(verified),
                verified.Record.Json)
            {
                VerifiedAuthority = verified
            });
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or FileNotFoundException
            or IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            return InstalledPackageResolution.Refused(AuthorityRefused, code: exception.Message);
        }
    }

    /// <summary>
    /// Selects the single activatable install among the candidates; none or several are a refusal.
    /// </summary>
    internal static ((ModuleInstallState state, string installRoot)? active, InstalledPackageResolution? refusal) SelectActive(
        IReadOnlyList<(ModuleInstallState state, string installRoot)> installed)
    {
        // Activatability is judged only by InstalledPackageAuthority.IsActivatable; the activation
        // digests are checked later by the callers.
        var active = installed.Where(item => InstalledPackageAuthority.IsActivatable(item.state)).ToArray();

        if (active.Length == 0)
        {
            return (null, InstalledPackageResolution.Refused(NotActive, message: "No installation of the package is active."));
        }

        if (active.Length > 1)
        {
            // Versions are sorted so the message is the same whatever order the files were
            // enumerated in.
            var versions = string.Join(", ", active.Select(item => item.state.Version).Order(StringComparer.OrdinalIgnoreCase));
            return (
                null,
                InstalledPackageResolution.Refused(
                    Ambiguous,
                    message: "More than one installation claims to be active (" + versions + "). Activate the intended version to retire the others."));
        }

        return (active[0], null);
    }

    /// <summary>
    /// Collects the non-empty string "id" of every object in every array under Contributions. A
    /// non-object Contributions gives an empty set; non-array families, non-object entries and
    /// non-string ids are skipped, and repeated ids across families collapse into one.
    /// </summary>
    private static IReadOnlySet<string> DeclaredContributionIds(VerifiedPackageAuthority verified)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (verified.Record.Contributions.ValueKind != JsonValueKind.Object)
        {
            return ids;
        }

        foreach (var family in verified.Record.Contributions.EnumerateObject())
        {
            if (family.Value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var contribution in family.Value.EnumerateArray())
            {
                if (contribution.ValueKind == JsonValueKind.Object
                    && contribution.TryGetProperty("id", out var id)
                    && id.ValueKind == JsonValueKind.String)
                {
                    var value = id.GetString();
                    if (string.IsNullOrEmpty(value) == false)
                    {
                        ids.Add(value);
                    }
                }
            }
        }

        return ids;
    }

    /// <summary>
    /// Returns null for I/O, access and JSON errors; deserializing a JSON null literal also yields
    /// null, and callers treat both alike.
    /// </summary>
    private static ModuleInstallState? TryRead(string statePath)
    {
        try
        {
            using var stream = ModuleInstallStateFile.OpenRead(statePath);
            return JsonSerializer.Deserialize<ModuleInstallState>(stream, ControlPlaneJson.Options);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
