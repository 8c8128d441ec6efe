/*
 * Checks whether a stored consent still applies. It must name the same graph digest, compared
 * exactly, and the same set of capabilities. A mismatch is reported as a verdict with a
 * machine-readable code and an explanatory message, not as an exception.
 */
namespace Dramenex.ServiceCatalog;

public sealed record NativeDependencyConsentRecord(
    string GraphDigest,
    IReadOnlyList<string> CapabilityDelta,
    string GrantedBy,
    DateTimeOffset GrantedAt);

public readonly record struct NativeDependencyConsentVerdict(bool Valid, string Code, string Message);

public static class NativeDependencyConsentValidator
{
    public static NativeDependencyConsentVerdict Validate(NativeDependencyConsentRecord record, string currentGraphDigest, IEnumerable<string> currentCapabilitySet)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentException.ThrowIfNullOrWhiteSpace(currentGraphDigest);
        ArgumentNullException.ThrowIfNull(currentCapabilitySet);

        if (!string.Equals(record.GraphDigest, currentGraphDigest, StringComparison.Ordinal))
        {
            return new(false, "graph_digest_mismatch", $"Consent was granted for graph {record.GraphDigest}, but the graph to install/activate is {currentGraphDigest}. Re-consent is required.");
        }

        // Sets ignore order and duplicates, so granted [b, a, a] matches current [a, b].
        var grantedSet = new HashSet<string>(record.CapabilityDelta, StringComparer.Ordinal);
        var currentSet = new HashSet<string>(currentCapabilitySet, StringComparer.Ordinal);
        if (!grantedSet.SetEquals(currentSet))
        {
            // Differences are sorted ordinally so the message is stable. Granted [a, b] against
            // current [b, c] reports added [c] and removed [a].
            var added = currentSet.Where(capability => !grantedSet.Contains(capability)).OrderBy(c => c, StringComparer.Ordinal).ToList();
            var removed = grantedSet.Where(capability => !currentSet.Contains(capability)).OrderBy(c => c, StringComparer.Ordinal).ToList();
            return new(false, "capability_delta_changed", $"Capability delta changed since consent (added: [{string.Join(",", added)}], removed: [{string.Join(",", removed)}]). Re-consent is required.");
        }

        return new(true, "valid", "Consent matches the current graph digest and capability delta.");
    }
}
