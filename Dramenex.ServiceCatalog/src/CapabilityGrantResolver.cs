namespace Dramenex.ServiceCatalog;

/// <summary>Reads the structured capability grants a runtime policy holds.</summary>
public static partial class CapabilityGrantResolver
{
    private const string CapabilityPrefix = "capability.";

    /// <summary>
    /// Trims the id and drops a leading "capability." so both spellings name one capability;
    /// null for a blank id.
    /// </summary>
    public static string? NormalizeCapabilityId(string? id)
    {
        var trimmed = id?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        if (trimmed.StartsWith(CapabilityPrefix, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[CapabilityPrefix.Length..].Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// Capabilities granted and still in force: not expired at <paramref name="now"/>, and, when a
    /// package digest is given, obtained for that digest (a grant without a digest counts for any).
    /// With <paramref name="requestedCapability"/> only that capability is looked at.
    /// </summary>
    public static HashSet<string> ExtractGrantedCapabilities(
        ModuleRuntimePolicy policy,
        string? requestedCapability,
        string? packageDigest,
        DateTimeOffset? now)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var at = now ?? DateTimeOffset.UtcNow;
        var requested = NormalizeCapabilityId(requestedCapability);
        var granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var grant in policy.CapabilityGrants)
        {
            var capability = NormalizeCapabilityId(grant.Capability);
            if (capability is null) continue;
            if (grant.ExpiresAt is { } expiresAt && expiresAt <= at) continue;
            if (!string.IsNullOrWhiteSpace(packageDigest) && !string.IsNullOrWhiteSpace(grant.Digest) &&
                !string.Equals(grant.Digest, packageDigest, StringComparison.OrdinalIgnoreCase)) continue;
            if (requested is not null && !string.Equals(capability, requested, StringComparison.OrdinalIgnoreCase)) continue;
            granted.Add(capability);
        }
        return granted;
    }
}
