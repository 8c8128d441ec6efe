/*
 * Builds a JSON application catalog for one host instance by merging registry rows with the latest
 * install receipts and the discovered composition descriptors. Protocol values and product
 * versions are taken from the receipt first, then from the composition, then from the row itself,
 * and protocol compatibility is judged from the chosen pair. Applications in the launchable set
 * must also get a launch target from the optional resolver that exactly matches their row. Without
 * one they stay disabled and report no product version. The result is an object with a contract
 * kind and an array with one entry per registry row.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Auth;

public sealed class SuiteApplicationCatalogService
{
    /// <summary>
    /// Membership here makes enabling depend on a verified launch target; lookups are ordinal, so
    /// ids differing only in case are not treated as launchable.
    /// </summary>
    private static readonly HashSet<string> LaunchableProductApplications = new(StringComparer.Ordinal)
    {
        "app.dramenex-code",
        "app.dramenex-workflow-designer",
    };

    public async Task<JsonObject> BuildAsync(
        IInstalledApplicationRegistry registry, string hostInstanceId, string homeDirectory,
        CancellationToken cancellationToken = default, IInstalledApplicationLaunchResolver? launchResolver = null)
    {
        var rows = await registry.ListAsync(hostInstanceId, cancellationToken).ConfigureAwait(false);
        // Receipts are looked up by application id; a missing entry leaves the receipt null, so
        // the composition or row values are used instead.
        var receipts = await new ProductInstallAuthority(Dramenex.Cell.Db.CellDatabaseOptions.Resolve(homeDirectory), null, null)
            .LatestReceiptsAsync(hostInstanceId, cancellationToken).ConfigureAwait(false);
        // Development descriptors are discovered only when development mode is on; ToDictionary
        // throws if two compositions share an application id.
        var compositions = ProductCompositionInventory.DiscoverCompositions(homeDirectory, SuiteDevelopmentMode.IsEnabled)
            .ToDictionary(item => item.ApplicationId, StringComparer.Ordinal);
        var applications = new JsonArray();
        foreach (var row in rows)
        {
            compositions.TryGetValue(row.ApplicationId, out var presence);
            receipts.TryGetValue(row.ApplicationId, out var receipt);
            var shellProtocol = receipt?.ShellProtocol ?? presence?.ShellProtocol ?? row.ShellProtocol;
            var platformProtocol = receipt?.PlatformProtocol ?? presence?.PlatformProtocol ?? row.PlatformProtocol;
            var compatible = ProtocolCompatibilityEvaluator.IsCompatible(shellProtocol, platformProtocol);
            var requiresLaunchVerification = LaunchableProductApplications.Contains(row.ApplicationId);
            VerifiedInstalledLaunchTarget? launchTarget = null;
            // The resolver is asked only for installed, product-origin rows with no package id or
            // digest; when no resolver is passed, launchable applications stay unverified.
            if (requiresLaunchVerification && row.Lifecycle == "installed"
                && row.Origin == "product" && row.PackageId is null && row.PackageDigest is null
                && launchResolver is not null)
            {
                var resolved = await launchResolver.ResolveAsync(
                    hostInstanceId, row.ApplicationId, cancellationToken).ConfigureAwait(false);
                if (resolved is not null && MatchesCurrentProduct(row, resolved))
                    launchTarget = resolved;
            }
            // A launchable app in lifecycle "quarantined" reports "not-required"; an installed one
            // without a matching target reports "unverified".
            var launchVerification = !requiresLaunchVerification || row.Lifecycle != "installed"
                ? "not-required"
                : launchTarget is null ? "unverified" : "verified";
            // An installed, compatible launchable app whose target was rejected or never resolved
            // is still disabled.
            var enabled = row.Lifecycle == "installed" && compatible
                && (!requiresLaunchVerification || launchTarget is not null);
            // Every lifecycle other than "quarantined" reports availability "installed". For
            // launchable apps the version comes only from a verified target and is null otherwise.
            applications.Add(new JsonObject
            {
                ["applicationId"] = row.ApplicationId,
                ["availability"] = row.Lifecycle == "quarantined" ? "removed" : "installed",
                ["enabled"] = enabled,
                ["launchVerification"] = launchVerification,
                ["productVersion"] = !requiresLaunchVerification
                    ? receipt?.ProductVersion ?? presence?.ProductVersion ?? row.ProductVersion
                    : launchTarget?.ProductVersion,
                ["protocolCompatibility"] = compatible ? "compatible" : "incompatible",
            });
        }
        return new JsonObject { ["contractKind"] = "application-catalog", ["applications"] = applications };
    }

    /// <summary>
    /// A resolved target is accepted only if its identity equals the row's and its lifecycle
    /// generation equals the row's UpdatedAt. Its version must be non-blank, at most 80 characters
    /// and free of control characters, its digests must be well formed, and its entry point and
    /// handoff protocol must be non-blank with no control characters.
    /// </summary>
    private static bool MatchesCurrentProduct(
        InstalledApplication row, VerifiedInstalledLaunchTarget target)
    {
        return target.ApplicationId == row.ApplicationId
            && target.Origin == "product"
            && target.PackageId is null
            && !string.IsNullOrWhiteSpace(target.ProductVersion)
            && target.ProductVersion.Length <= 80
            && !target.ProductVersion.Any(char.IsControl)
            && target.ProductVersion == row.ProductVersion
            && target.LifecycleGeneration == row.UpdatedAt
            && IsArtifactDigest(target.ArtifactDigest)
            && IsIdentityDigest(target.IdentityDigest)
            && !string.IsNullOrWhiteSpace(target.LaunchEntryPointId)
            && !target.LaunchEntryPointId.Any(char.IsControl)
            && !string.IsNullOrWhiteSpace(target.HandoffProtocol)
            && !target.HandoffProtocol.Any(char.IsControl);
    }

    /// <summary>
    /// Requires "sha256:" followed by exactly 64 lowercase hex characters, 71 characters in all;
    /// uppercase hex fails.
    /// </summary>
    private static bool IsArtifactDigest(string value)
        => value.Length == "sha256:".Length + 64
            && value.StartsWith("sha256:", StringComparison.Ordinal)
            && IsLowerHex(value.AsSpan("sha256:".Length));

    /// <summary>
    /// A bare 64-character lowercase hex value with no algorithm prefix.
    /// </summary>
    private static bool IsIdentityDigest(string value)
        => value.Length == 64 && IsLowerHex(value.AsSpan());

    /// <summary>
    /// Returns true for an empty span; the callers' length checks keep empty input from reaching
    /// it.
    /// </summary>
    private static bool IsLowerHex(ReadOnlySpan<char> value)
    {
        foreach (var character in value)
        {
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                return false;
        }

        return true;
    }
}
