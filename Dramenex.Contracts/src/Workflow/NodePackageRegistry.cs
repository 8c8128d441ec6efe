/*
 * Holds an installed node package's mutable state and its versions keyed by string, each version
 * keeping a digest, version string, contribution JSON and ABI object set once at construction.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Workflow;

internal sealed class NodePackage
{
    public required string PackageId { get; init; }
    public required string ContributionId { get; set; }
    public required string AvailableDigest { get; set; }
    public required string AvailableVersion { get; set; }
    /// <summary>
    /// A new package starts with status "installed" and not quarantined unless the creator sets
    /// otherwise.
    /// </summary>
    public string Status { get; set; } = "installed";
    public bool Quarantined { get; set; }
    public Dictionary<string, NodeVersion> Versions { get; init; } = new(StringComparer.Ordinal);
}

internal sealed class NodeVersion(string digest, string version, JsonElement contribution, JsonObject abi)
{
    public string Digest { get; } = digest;
    public string Version { get; } = version;
    public JsonElement Contribution { get; } = contribution;
    public JsonObject Abi { get; } = abi;
}
