/*
 * Immutable audit records for one middleware run: package identity, operation, timing, outcome and
 * an optional list of per-message text changes.
 */
using System.Collections.Generic;

namespace Dramenex.Extensions.Abstractions.Middleware;

public sealed record MessageMiddlewareAuditChange(string MessageId, string? PartId, string? PreviousTextSha256, string? ReplacementTextSha256);

/// <summary>
/// Changes is nullable, so null is a separate case from an empty list.
/// </summary>
public sealed record MessageMiddlewareAuditEntry(string PackageId, string ContributionId, string PackageVersion, string PackageDigest, MessageMiddlewareOperation Operation, System.DateTimeOffset StartedAt, System.DateTimeOffset FinishedAt, string Outcome, string? FailureCode, string AuditDescription, IReadOnlyList<MessageMiddlewareAuditChange>? Changes);
