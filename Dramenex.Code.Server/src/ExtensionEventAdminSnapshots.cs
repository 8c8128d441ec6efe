/*
 * Defines two immutable positional records, one for a dead-lettered event's details and one for an
 * admin operation's outcome.
 */
namespace Dramenex.Code.Server;

internal sealed record ExtensionEventDeadLetterSnapshot(
    string Id,
    string ConsumerId,
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string EventId,
    long EventCursor,
    string ReasonCode,
    int AttemptCount,
    long CreatedAt,
    string Resolution);

/// <summary>
/// Consumer defaults to null, so callers may leave it out.
/// </summary>
internal sealed record ExtensionEventAdminResult(
    bool Ok,
    string Code,
    ExtensionEventConsumerSnapshot? Consumer = null);
