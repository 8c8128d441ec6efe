/*
 * Immutable contract record for one revision of a memory write receipt, pairing write and index
 * status with the canonical record and optional provider identifiers.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Both statuses are free-form strings, and every nullable field may be absent.
/// </summary>
public sealed record ProjectIntelligenceMemoryWriteReceiptRevision(
    string OperationId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string WriteStatus,
    string CanonicalRecordId,
    long? CanonicalRecordRevision,
    string IndexStatus,
    string? ProviderId,
    string? ProviderOperationId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
