/*
 * Builds a deterministic JSON text for a set of native dependency nodes and hashes it, so the same
 * graph gives the same digest whatever the input order or repeated capabilities. Each node is
 * copied with its capabilities deduplicated and sorted, then nodes are sorted by PackageId and
 * Rid. Every object's keys are written by hand in ordinal alphabetical order with no whitespace.
 * ComputeDigest passes that text to PackageDigest.Compute, and CapabilitySet returns the sorted
 * union of all capabilities.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

public sealed record NativeDependencyGraphNode(
    string PackageId,
    string Version,
    string Rid,
    string ArtifactDigest,
    bool Required,
    string ServiceAbi,
    IReadOnlyList<string> Capabilities);

public static class NativeDependencyGraphLock
{
    public const int CanonicalizationVersion = 1;

    private static readonly JsonSerializerOptions CanonicalJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Quotes and escapes one string as a JSON string literal.
    /// </summary>
    private static string J(string value) => JsonSerializer.Serialize(value, CanonicalJson);

    public static string BuildCanonicalPayload(
        IEnumerable<NativeDependencyGraphNode> nodes,
        int graphRevision,
        int canonicalizationVersion = CanonicalizationVersion)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        // LINQ ordering is stable, so nodes equal in both PackageId and Rid keep their input
        // order.
        List<NativeDependencyGraphNode> ordered = nodes
            .Select(node => node with
            {
                Capabilities = node.Capabilities
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(capability => capability, StringComparer.Ordinal)
                    .ToArray(),
            })
            .OrderBy(node => node.PackageId, StringComparer.Ordinal)
            .ThenBy(node => node.Rid, StringComparer.Ordinal)
            .ToList();
        // ArtifactDigest is lowercased so hex in either case yields the same text, and
        // capabilities ["b","a","b"] are written as ["a","b"].
        string entries = string.Join(",", ordered.Select(node =>
            "{" +
            $"\"artifactDigest\":{J(node.ArtifactDigest.ToLowerInvariant())}," +
            $"\"capabilities\":[{string.Join(",", node.Capabilities.Select(J))}]," +
            $"\"packageId\":{J(node.PackageId)}," +
            $"\"required\":{(node.Required ? "true" : "false")}," +
            $"\"rid\":{J(node.Rid)}," +
            $"\"serviceAbi\":{J(node.ServiceAbi)}," +
            $"\"version\":{J(node.Version)}" +
            "}"));
        // The top-level keys also follow alphabetical order, so the two numbers and the node array
        // sit in a fixed layout.
        return "{" +
               $"\"canonicalizationVersion\":{canonicalizationVersion}," +
               $"\"graphRevision\":{graphRevision}," +
               $"\"nodes\":[{entries}]" +
               "}";
    }

    public static PackageDigest ComputeDigest(
        IEnumerable<NativeDependencyGraphNode> nodes,
        int graphRevision,
        int canonicalizationVersion = CanonicalizationVersion)
    {
        return PackageDigest.Compute(BuildCanonicalPayload(nodes, graphRevision, canonicalizationVersion));
    }

    public static IReadOnlyList<string> CapabilitySet(
        IEnumerable<NativeDependencyGraphNode> nodes)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        // Capabilities repeated across nodes appear once.
        return nodes.SelectMany(node => node.Capabilities)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(capability => capability, StringComparer.Ordinal)
            .ToArray();
    }
}
