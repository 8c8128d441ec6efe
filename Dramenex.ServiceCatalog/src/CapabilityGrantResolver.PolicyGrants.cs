namespace Dramenex.ServiceCatalog;

public static partial class CapabilityGrantResolver
{
    /// <summary>
    /// True when an accepted runtime policy holds a grant in force for the capability (or, when
    /// given, for its alternate spelling) for this package digest at <paramref name="now"/>.
    /// </summary>
    public static bool PolicyGrantsCapability(
        ModuleRuntimePolicy? policy,
        string capability,
        string? alternateCapability,
        string? packageDigest,
        DateTimeOffset? now)
    {
        if (policy is null || !policy.Accepted || NormalizeCapabilityId(capability) is null)
        {
            return false;
        }
        return ExtractGrantedCapabilities(policy, capability, packageDigest, now).Count > 0
            || alternateCapability is not null
            && ExtractGrantedCapabilities(policy, alternateCapability, packageDigest, now).Count > 0;
    }
}
