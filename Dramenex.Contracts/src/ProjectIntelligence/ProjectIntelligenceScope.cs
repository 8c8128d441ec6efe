/*
 * Identifies where project-intelligence data belongs, from account and project down to optional
 * repository, branch, commits, environment, platform, products and area. Equality and hashing are
 * hand-written so that every string member, including the init-only WorkspaceId, is compared
 * ordinally, and so that ProductIds compare by content rather than by list reference.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceScope(
    string AccountId,
    string ProjectId,
    string? RepositoryId = null,
    string? SubprojectId = null,
    string? Branch = null,
    ProjectIntelligenceCommitRange? CommitRange = null,
    string? Environment = null,
    string? Platform = null,
    IReadOnlyList<string>? ProductIds = null,
    string? AreaId = null)
{
    /// <summary>
    /// Set outside the constructor, yet still part of equality and hashing; omitted from JSON when
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WorkspaceId { get; init; }

    /// <summary>
    /// Replaces the record's generated equality; a null ProductIds equals an empty list, and order
    /// matters, so ["a","b"] differs from ["b","a"].
    /// </summary>
    public bool Equals(ProjectIntelligenceScope? other) => other is not null
        && string.Equals(AccountId, other.AccountId, StringComparison.Ordinal)
        && string.Equals(ProjectId, other.ProjectId, StringComparison.Ordinal)
        && string.Equals(RepositoryId, other.RepositoryId, StringComparison.Ordinal)
        && string.Equals(SubprojectId, other.SubprojectId, StringComparison.Ordinal)
        && string.Equals(Branch, other.Branch, StringComparison.Ordinal)
        && Equals(CommitRange, other.CommitRange)
        && string.Equals(Environment, other.Environment, StringComparison.Ordinal)
        && string.Equals(Platform, other.Platform, StringComparison.Ordinal)
        && string.Equals(WorkspaceId, other.WorkspaceId, StringComparison.Ordinal)
        && (ProductIds ?? Array.Empty<string>()).SequenceEqual(other.ProductIds ?? Array.Empty<string>(), StringComparer.Ordinal)
        && string.Equals(AreaId, other.AreaId, StringComparison.Ordinal);

    public override int GetHashCode()
    {
        HashCode hash = default;
        hash.Add(AccountId, StringComparer.Ordinal);
        hash.Add(ProjectId, StringComparer.Ordinal);
        hash.Add(RepositoryId, StringComparer.Ordinal);
        hash.Add(SubprojectId, StringComparer.Ordinal);
        hash.Add(Branch, StringComparer.Ordinal);
        hash.Add(CommitRange);
        hash.Add(Environment, StringComparer.Ordinal);
        hash.Add(Platform, StringComparer.Ordinal);
        hash.Add(WorkspaceId, StringComparer.Ordinal);
        // Adds ids in order so hashing agrees with Equals; null and empty lists hash alike.
        foreach (string productId in ProductIds ?? Array.Empty<string>())
            hash.Add(productId, StringComparer.Ordinal);
        hash.Add(AreaId, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
