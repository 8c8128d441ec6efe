/*
 * Two immutable result records, each pairing a background task snapshot with a flag.
 */
namespace Dramenex.Code.Server;

internal sealed record BackgroundTaskUpsertResult(BackgroundTaskSnapshot Task, bool Applied);

internal sealed record BackgroundTaskDeleteResult(BackgroundTaskSnapshot Task, bool Deleted);
