using System;
using System.Text.Json.Serialization;
using Dramenex.Code.Server;

namespace Dramenex.Code.Server;

// ---------------------------------------------------------------------------
// Server-side typed models for project progress dashboard
// ---------------------------------------------------------------------------

/// <summary>Latest activity pointer exposed by the server progress boundary.</summary>
internal sealed record ProjectProgressLastActivity(
    string ActivityId,
    string Kind,
    string? ActorId,
    string? SessionId,
    DateTimeOffset OccurredAtUtc,
    long Revision,
    string? Href);
