namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>Current record identified by one exact accepted revision in a read snapshot.</summary>
public sealed record ProjectIntelligenceAcceptedRecordRevision(
    string RecordKind,
    string RecordId,
    long Revision,
    long CurrentRevision,
    ProjectIntelligenceScope Scope,
    string AcceptanceStatus);
