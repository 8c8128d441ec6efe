/*
 * Two immutable value-equality records carry the identifiers for a relay execution and a claim
 * outcome paired with an optional row.
 */
namespace Dramenex.Code.Server;

internal sealed record ScreenRelayExecutionBinding(
    string MachineId,
    string SessionId,
    string SourceId);

internal sealed record SessionDigestClaimResult(
    SessionDigestClaimOutcome Outcome,
    Dramenex.Cell.Db.Entities.CellSessionDigestCandidateClaim? Row);
