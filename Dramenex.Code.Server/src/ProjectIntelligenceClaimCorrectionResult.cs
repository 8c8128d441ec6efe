/*
 * Pairs a claim-correction request, which carries an expected revision and an idempotency key,
 * with its result; both are immutable records with value equality.
 */
using System.Collections.Generic;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed record ProjectIntelligenceClaimCorrectionRequest(
    long ExpectedRevision,
    string Predicate,
    string Value,
    string UserMessageId,
    string UserMessage,
    string IdempotencyKey);

/// <summary>
/// Callers must pass Ok, Code, Revision and Replayed; every other member is optional and defaults
/// to null, except SourceAttribution, which defaults to a fixed label.
/// </summary>
internal sealed record ProjectIntelligenceClaimCorrectionResult(
    bool Ok,
    string Code,
    long Revision,
    bool Replayed,
    string? EventId = null,
    IReadOnlyList<string>? EventIds = null,
    string? SourceId = null,
    long? SourceRevision = null,
    string? EvidenceId = null,
    long? EvidenceRevision = null,
    string? SupersededClaimId = null,
    long? SupersededClaimRevision = null,
    string? SuccessorClaimId = null,
    string SourceAttribution = "client_submitted_unverified",
    ProjectIntelligenceRecordRevisionView? Record = null,
    IReadOnlyList<ProjectIntelligenceValidationIssue>? Issues = null);
