/*
 * Immutable records that hold what observing message middleware produces, and a result that pairs
 * those observations with their audit entries.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Dramenex.Extensions.Abstractions.Middleware;

/// <summary>
/// Each observation ties one operation to the package that contributed it; StartedAt and FinishedAt
/// bracket that operation, and Data holds its JSON payload.
/// </summary>
public sealed record MessageMiddlewareObservation(
    string PackageId,
    string ContributionId,
    string PackageVersion,
    string PackageDigest,
    MessageMiddlewareOperation Operation,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    JsonElement Data,
    string AuditDescription);

public sealed record MessageMiddlewareObserverResult(
    IReadOnlyList<MessageMiddlewareObservation> Observations,
    IReadOnlyList<MessageMiddlewareAuditEntry> Audit);
