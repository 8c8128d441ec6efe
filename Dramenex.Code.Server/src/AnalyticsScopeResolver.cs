using Dramenex.Analytics.Db;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dramenex.Code.Server;

/// <summary>
/// Resolves an analytics event's (project_id, workspace_id) from its
/// session_id.
///
/// The scope already exists in cell.db as sessions.workspace_id →
/// workspaces.project_id. This resolver is the single place that join is
/// interpreted on the ANALYTICS side.
///
/// BOUNDARY (analytics ownership): this class only READS cell.db; it never
/// writes the analytics schema.
///
/// Resolved scopes are cached for the process lifetime: a session's workspace
/// never changes once created, and the cache turns a per-batch join into a
/// per-session one. Only scopes that resolved to something are cached.
/// </summary>
public sealed class AnalyticsScopeResolver
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly ConcurrentDictionary<(string AccountId, string SessionId), Scope> _cache = new();

    public AnalyticsScopeResolver(IDbContextFactory<CellDbContext> contextFactory) => _contextFactory = contextFactory;

    /// <summary>
    /// Dependency-free resolved scope for an analytics session. Callers that
    /// merely consume diagnostics need the project binding without depending
    /// on a particular database context type.
    /// </summary>
    public readonly record struct Scope(string? ProjectId, string? WorkspaceId);

    public Scope Resolve(string accountId, string sessionId)
    {
        // An empty session id resolves to an empty scope without a database read or a cache entry.
        if (string.IsNullOrEmpty(sessionId)) return default;
        var key = (accountId, sessionId);
        if (_cache.TryGetValue(key, out var hit)) return hit;

        Scope scope;
        try
        {
            using var db = _contextFactory.CreateDbContext();
            // Left join: when no workspace row is found the raw
            // session.workspace_id is still returned, and the project falls
            // back from the session's own project to the workspace's project.
            var row = db.Sessions.AsNoTracking()
                .Where(session => session.AccountId == accountId && session.Id == sessionId)
                .GroupJoin(db.Workspaces,
                    session => new { session.AccountId, WorkspaceId = session.WorkspaceId },
                    workspace => new { workspace.AccountId, WorkspaceId = (string?)workspace.Id },
                    (session, workspaces) => new { session, workspaces })
                .SelectMany(
                    joined => joined.workspaces.DefaultIfEmpty(),
                    (joined, workspace) => new
                    {
                        joined.session.ProjectId,
                        joined.session.WorkspaceId,
                        WorkspaceProjectId = workspace == null ? null : workspace.ProjectId,
                    })
                .FirstOrDefault();
            // An unknown session returns before the cache step, so it is never cached as a miss.
            if (row == null) return default;
            // The session's own project wins; the workspace's project is used only when the
            // session's is null or empty. For example, a session project of "" with a workspace
            // project of "p1" resolves to "p1", and empty on both sides gives null.
            var project = !string.IsNullOrEmpty(row.ProjectId) ? row.ProjectId
                : string.IsNullOrEmpty(row.WorkspaceProjectId) ? null : row.WorkspaceProjectId;
            scope = new Scope(project, row.WorkspaceId);
        }
        catch
        {
            // Any read failure returns an empty scope without caching it, so the next call queries
            // the database again.
            return default;
        }

        // Only positive knowledge is cached; an unknown session is re-checked
        // on the next batch in case it was created in between.
        if (scope.ProjectId != null || scope.WorkspaceId != null)
        {
            // A workspace never changes after the session is created, so a cached scope stays
            // valid for the lifetime of the process.
            _cache[key] = scope;
        }
        return scope;
    }

    /// <summary>
    /// Resolves whether a work item currently exists in this account/project
    /// through Project Intelligence revision metadata. The payload remains the
    /// canonical revision; scalar metadata is only the lookup index.
    /// </summary>
    public bool IsCurrentWorkItem(string accountId, string projectId, string? workspaceId, string workItemId)
    {
        // A workspace id is required here even though a revision with no workspace matches any
        // workspace.
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(projectId)
            || string.IsNullOrWhiteSpace(workspaceId) || string.IsNullOrWhiteSpace(workItemId))
            return false;
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var row = db.ProjectIntelligenceRevisions.AsNoTracking()
                .Where(row => row.AccountId == accountId && row.ProjectId == projectId
                    && row.RecordKind == "work_item"
                    && row.RecordId == workItemId && row.IsCurrent)
                .Select(row => new { row.RecordId, row.Revision, row.ScopeJson, row.PayloadJson })
                .FirstOrDefault();
            // Revision numbers start at 1. Zero or negative values are rejected before any JSON is
            // parsed.
            if (row is null || row.Revision <= 0) return false;
            var revision = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
            var scope = Deserialize<ProjectIntelligenceScope>(row.ScopeJson);
            // The payload must agree with the index row on id and revision, and its embedded scope
            // must equal the stored scope. A null workspace on the revision matches any workspace.
            return revision is not null
                && row.RecordId == workItemId
                && revision.WorkItemId == workItemId
                && revision.Revision == row.Revision
                && revision.Scope is not null
                && scope is not null
                && revision.Scope == scope
                && scope.AccountId == accountId
                && scope.ProjectId == projectId
                && ProjectIntelligenceValidation.Validate(revision).IsValid
                && (revision.WorkspaceId is null || revision.WorkspaceId == workspaceId)
                && IsProjectWideScope(scope, accountId, projectId);
        }
        catch
        {
            // Telemetry ingestion is best-effort. A cell.db read failure must
            // not make a valid sync batch unreadable.
            return false;
        }
    }

    /// <summary>
    /// The account's sessions of the project, bound to it directly or through one of its
    /// workspaces, with the state the project overview counts.
    /// </summary>
    public async Task<IReadOnlyList<ProjectAnalyticsSessionState>> ProjectSessionsAsync(
        string accountId,
        string projectId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var workspaceIds = db.Workspaces
            .Where(workspace => workspace.AccountId == accountId && workspace.ProjectId == projectId)
            .Select(workspace => (string?)workspace.Id);
        return await db.Sessions.AsNoTracking()
            .Where(session => session.AccountId == accountId
                && (session.ProjectId == projectId || workspaceIds.Contains(session.WorkspaceId)))
            .Select(session => new ProjectAnalyticsSessionState(session.Id, session.Active, session.Archived, session.LastActiveAt))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Exact intentional links from current delivery features to current
    /// work items. Each feature must reference an existing area revision and
    /// each linked work item must be the exact current revision; a poisoned
    /// object inside the relation array or an unrelated scope fails closed
    /// while unrelated valid rows continue. These pairs are not account scope
    /// or ownership claims; they only select rows to re-bind to the caller's
    /// already authorized account and project.
    /// </summary>
    public async Task<IReadOnlyList<ProjectAnalyticsFeatureWorkPin>> ProjectFeatureWorkPinsAsync(
        string accountId,
        string projectId,
        CancellationToken cancellationToken = default
    )
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Areas are loaded for every revision, current or not, because a feature pins one
            // exact area revision. Features and work items are loaded only when current.
            var rows = await db.ProjectIntelligenceRevisions.AsNoTracking()
                .Where(row => row.AccountId == accountId
                    && row.ProjectId == projectId
                    && (row.RecordKind == "area"
                        || row.IsCurrent
                            && (row.RecordKind == "feature"
                                || row.RecordKind == "work_item")))
                .Select(row => new
                {
                    row.RecordKind,
                    row.RecordId,
                    row.Revision,
                    row.PayloadJson,
                })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Records are identified by kind-local id. Refuse ambiguous
            // same-kind revisions instead of consuming an arbitrary database
            // row order.
            var areas = rows
                .Where(row => row.RecordKind == "area")
                .GroupBy(row => (row.RecordId, row.Revision))
                .Where(group => group.Count() == 1)
                .ToDictionary(
                    group => (group.Key.RecordId, group.Key.Revision),
                    group => (Row: group.Single(), Value: Deserialize<ProjectIntelligenceAreaRevision>(group.Single().PayloadJson)),
                    EqualityComparer<(string, long)>.Default
                );
            // Work items are keyed by id alone because only current rows were loaded. If one id
            // has more than one current row, that id is dropped entirely instead of picking one.
            var workItems = rows
                .Where(row => row.RecordKind == "work_item")
                .GroupBy(row => row.RecordId, StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .ToDictionary(
                    group => group.Key,
                    group => (Row: group.Single(), Value: Deserialize<ProjectIntelligenceWorkItemRevision>(group.Single().PayloadJson)),
                    StringComparer.Ordinal
                );
            var pairs = new HashSet<ProjectAnalyticsFeatureWorkPin>();

            // Keep the cardinality guard: this method is a canonical
            // materialization surface and must not choose a row based on
            // storage order.
            var currentFeatureGroups = rows
                .Where(row => row.RecordKind == "feature")
                .GroupBy(row => row.RecordId, StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .Select(group => group.Single());

            foreach (var row in currentFeatureGroups)
            {
                var feature = Deserialize<ProjectIntelligenceFeatureRevision>(row.PayloadJson);
                // Any failed check skips only this feature; the other features are still
                // processed. The area must be the exact (id, revision) the feature names, and it
                // must be project-wide.
                if (feature is null
                    || feature.FeatureId != row.RecordId
                    || row.Revision <= 0
                    || feature.Revision != row.Revision
                    || string.IsNullOrWhiteSpace(feature.Name)
                    || string.IsNullOrWhiteSpace(feature.AreaId)
                    || !IsProjectWideScope(feature.Scope, accountId, projectId)
                    || !areas.TryGetValue((feature.AreaId, feature.AreaRevision), out var area)
                    || feature.AreaRevision <= 0
                    || area.Value is null
                    || area.Value.AreaId != feature.AreaId
                    || area.Value.Revision != area.Row.Revision
                    || !IsProjectWideScope(area.Value.Scope, accountId, projectId))
                    continue;

                // A null work item list counts as an empty list.
                foreach (var reference in feature.WorkItems ?? [])
                {
                    // The referenced work item must be the exact current
                    // revision, not merely named by the feature; otherwise an
                    // old feature payload could resurrect a deleted work item.
                    if (reference is null
                        || (reference.Relation != "implements"
                            && reference.Relation != "delivers")
                        || string.IsNullOrWhiteSpace(reference.WorkItemId)
                        || !IsProjectWideScope(reference.Scope, accountId, projectId)
                        || !workItems.TryGetValue(reference.WorkItemId, out var workItem)
                        || workItem.Row.Revision <= 0
                        || workItem.Row.Revision != reference.WorkItemRevision
                        || workItem.Value is null
                        || workItem.Value.WorkItemId != reference.WorkItemId
                        || workItem.Value.Revision != workItem.Row.Revision
                        || !IsProjectWideScope(workItem.Value.Scope, accountId, projectId))
                        continue;

                    pairs.Add(new ProjectAnalyticsFeatureWorkPin(
                        feature.FeatureId,
                        feature.Name,
                        reference.WorkItemId
                    ));
                }
            }

            // Ordinal sorting by feature and then work item makes the output independent of
            // database row order.
            return pairs
                .OrderBy(pin => pin.FeatureId, StringComparer.Ordinal)
                .ThenBy(pin => pin.WorkItemId, StringComparer.Ordinal)
                .ToArray();
        }
        catch
        {
            // Any failure, cancellation included, yields an empty list instead of a partial one.
            return [];
        }
    }

    private static T? Deserialize<T>(string json) where T : class
    {
        // Web defaults match camelCase property names without regard to case. Malformed or null
        // JSON becomes null, which every caller treats as an invalid record.
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
        catch { return null; }
    }

    /// <summary>
    /// A scope is project-wide only when account and project match and every narrower dimension is
    /// empty: repository, subproject, branch, commit range, environment, platform and workspace. A
    /// null scope is never project-wide.
    /// </summary>
    private static bool IsProjectWideScope(ProjectIntelligenceScope scope, string accountId, string projectId) =>
        scope is not null &&
        scope.AccountId == accountId &&
        scope.ProjectId == projectId &&
        string.IsNullOrWhiteSpace(scope.RepositoryId) &&
        string.IsNullOrWhiteSpace(scope.SubprojectId) &&
        string.IsNullOrWhiteSpace(scope.Branch) &&
        scope.CommitRange is null &&
        string.IsNullOrWhiteSpace(scope.Environment) &&
        string.IsNullOrWhiteSpace(scope.Platform) &&
        string.IsNullOrWhiteSpace(scope.WorkspaceId);
}
