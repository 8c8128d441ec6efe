/*
 * Holds one stored memory match with its similarity score, and a page of matches with a
 * continuation cursor.
 */
namespace Dramenex.Code.Server;

internal sealed record LocalMemoryHit(
    string Id,
    string EntityType,
    string WorkspaceId,
    string Preview,
    double Similarity,
    DateTimeOffset CreatedAt);

internal sealed record LocalMemoryListPage(
    IReadOnlyList<LocalMemoryHit> Hits,
    bool HasMore,
    string? NextCursor);
