/*
 * Records for a project's intelligence activity feed: single entries, a page of entries for one
 * project with an optional next cursor, and a result that pairs a status code with an optional
 * page.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Dramenex.Code.Server;

namespace Dramenex.Code.Server;

/// <summary>One item in the project-level intelligence activity feed.</summary>
internal sealed record ProjectIntelligenceActivityEntry(
    string ActivityId,
    string Kind,
    string Title,
    string? ActorId,
    string? SessionId,
    string? WorkItemId,
    string? RecordKind,
    string? RecordId,
    long Revision,
    DateTimeOffset OccurredAtUtc,
    string? Href);

internal sealed record ProjectIntelligenceActivityPage(
    string ProjectId,
    IReadOnlyList<ProjectIntelligenceActivityEntry> Items,
    string? NextCursor);

/// <summary>
/// Page defaults to null, so a result built from only a code carries no entries.
/// </summary>
internal sealed record ProjectIntelligenceActivityResult(
    string Code,
    ProjectIntelligenceActivityPage? Page = null)
{
    /// <summary>
    /// Both conditions must hold: an "accepted" code with no page still reports false.
    /// </summary>
    public bool Ok => Code == "accepted" && Page is not null;
}
