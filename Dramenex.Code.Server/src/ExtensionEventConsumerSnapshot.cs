namespace Dramenex.Code.Server;

/// <summary>
/// One consumer's state within a single account, including its delivery cursor, attempt count and
/// dead letter count.
/// </summary>
internal sealed record ExtensionEventConsumerSnapshot(
    string Id,
    string AccountId,
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string ComponentId,
    string ExportIdentity,
    string EventType,
    int SchemaVersion,
    string SchemaVersions,
    bool Enabled,
    bool Quarantined,
    long Cursor,
    int AttemptCount,
    string LastEventId,
    string LastErrorCode,
    int DeadLetterCount,
    long UpdatedAt);
