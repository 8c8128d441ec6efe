/*
 * Immutable records that carry store results: one revision of a stored record with a raw JSON
 * payload, the outcome of a write, which can embed such a revision and validation issues, and a
 * rule's statement at a given revision with its evidence links.
 */
using System;
using System.Collections.Generic;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed record ProjectIntelligenceRecordRevisionView(
    string AccountId,
    string ProjectId,
    string RecordKind,
    string RecordId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    System.Text.Json.JsonElement Payload,
    bool IsCurrent,
    DateTimeOffset CreatedAtUtc,
    string CreatedBy);

/// <summary>
/// Only MaintenanceReceipt is dropped from System.Text.Json output when null.
/// </summary>
internal sealed record ProjectIntelligenceWriteResult(
    bool Ok,
    string Code,
    long Revision,
    string EventId = null,
    bool Replayed = false,
    ProjectIntelligenceRecordRevisionView Record = null,
    IReadOnlyList<ProjectIntelligenceValidationIssue> Issues = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    ProjectIntelligenceMaintenanceOperationReceipt MaintenanceReceipt = null);

/// <summary>
/// Pairs a rule's statement and authority with its revision and scope.
/// </summary>
internal sealed record ProjectIntelligenceCurrentRuleContext(
    string RuleId,
    long Revision,
    ProjectIntelligenceScope Scope,
    string Statement,
    string Authority,
    string DecisionId,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> SupportingEvidence);
