/*
 * Defines the journal entry and directory records, and the contract for storing and reading one
 * native execution's journal entry and resolving its directories by durable identity.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

internal sealed record NativeExecutionJournalEntry(
    string ExecutionId,
    string AccountHash,
    string PayloadHash,
    NativeJournalState State,
    string ClaimId,
    int? ProcessId,
    long? ProcessStartedAtUtcTicks,
    string? ProcessPayloadHash = null);

internal sealed record NativeExecutionDirectories(
    string OperationDirectory,
    string HomeDirectory,
    string TemporaryDirectory);

internal interface IDurableNativeExecutionJournal
{
    NativeExecutionDirectories GetExecutionDirectories(DurableNativeExecutionIdentity identity);

    /// <summary>
    /// Unless an implementer overrides this, claimId and bindingGeneration are ignored and the
    /// result is the same as the one-argument overload's.
    /// </summary>
    NativeExecutionDirectories GetExecutionDirectories(
        DurableNativeExecutionIdentity identity,
        string claimId,
        string bindingGeneration) => GetExecutionDirectories(identity);

    /// <summary>
    /// The result is nullable, so callers must handle an identity that has no entry.
    /// </summary>
    Task<NativeExecutionJournalEntry?> ReadAsync(
        DurableNativeExecutionIdentity identity,
        CancellationToken cancellationToken);

    Task WriteAsync(
        NativeExecutionJournalEntry entry,
        CancellationToken cancellationToken);
}
