/*
 * Immutable record shapes for project-intelligence clarifications, their answers and references to
 * published records; revisioned records carry a Revision and a nullable PredecessorRevision, and
 * an answer names its clarification by id and revision.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceClarificationChoice(string ChoiceId, string Label);
/// <summary>
/// AnswerId and AnsweredAtUtc default to null, so a revision can be built before any answer exists.
/// </summary>
public sealed record ProjectIntelligenceClarificationRevision(string ClarificationId, long Revision, long? PredecessorRevision, string RunId, string StageId, ProjectIntelligenceScope Scope, string Kind, string Question, IReadOnlyList<ProjectIntelligenceClarificationChoice> Choices, string Status, DateTimeOffset AskedAtUtc, string? AnswerId=null, DateTimeOffset? AnsweredAtUtc=null);
public sealed record ProjectIntelligenceClarificationAnswerRevision(string AnswerId, long Revision, long? PredecessorRevision, string ClarificationId, long ExpectedClarificationRevision, ProjectIntelligenceScope Scope, string Kind, string Value, string SubmittedBy, DateTimeOffset SubmittedAtUtc);
public sealed record ProjectIntelligencePublicationRecordReference(string RecordKind, string RecordId, long RecordRevision, ProjectIntelligenceScope Scope);
