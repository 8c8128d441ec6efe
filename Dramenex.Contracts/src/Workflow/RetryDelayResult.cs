/*
 * Positional record pairing a retry delay in milliseconds with its due time.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record RetryDelayResult(long DelayMs, long DueAt);
