/*
 * Holds string labels for six activation layers, covering installed and active package digests,
 * host activation, account enablement, app entitlement and contribution scope.
 */
namespace Dramenex.Auth;

public static class ApplicationActivationLayers
{
    public const string DigestInstalled = "digest-installed";
    public const string DigestActive = "digest-active";
    public const string HostActivated = "host-activated";
    public const string AccountEnabled = "account-enabled";
    public const string AppEntitled = "app-entitled";
    public const string ContributionScope = "contribution-scope";
}
