/*
 * Immutable record tying a package, its digest and a contribution to a declared capability bundle
 * and a set of install-accepted strings.
 */
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

public sealed record InstalledCapabilityTemplate(
    string PackageId,
    string PackageDigest,
    string ContributionId,
    CapabilityBundle Declared,
    IReadOnlySet<string> InstallAccepted);
