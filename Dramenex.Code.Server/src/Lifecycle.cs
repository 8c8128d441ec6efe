/*
 * Immutable records that carry an output's lifecycle facts and the request, policy, candidate and
 * preserved-result shapes for result retention, with no logic of their own.
 */
using Dramenex.Contracts.Execution;
using System.Text.Json;

namespace Dramenex.Code.Server;

public sealed record ExecutionOutputLifecycleFacts(
    string OwnerAccountId,
    ValidatedExecutionWorkIdentitySnapshot Producer,
    string? ProducerStatus,
    ExecutionResultReceipt? Receipt,
    ExecutionLifecycleFact Active,
    ExecutionLifecycleFact Pinned,
    ExecutionLifecycleFact Referenced,
    ExecutionLifecycleFact FailureHistory,
    long? SealedAtUnixMilliseconds,
    string Fence)
{
    /// <summary>
    /// Init-only and outside the positional constructor, so it is set through an object initializer
    /// and stays null when left out.
    /// </summary>
    public string? ExpectedStorageIdentity { get; init; }
}

public sealed record ExecutionResultRetentionRequest(
    string AccountId,
    IReadOnlyList<string> ResultIds);

public sealed record ExecutionResultRetentionPolicy(TimeSpan MinimumAge)
{
    /// <summary>
    /// Being a constant, it is shared by every policy and plays no part in record equality.
    /// </summary>
    public const string Version = "dramenex.execution-result-retention.v1-dry-run";
}

public sealed record ExecutionResultRetentionCandidate(
    string ResultId,
    ExecutionResultParty Producer,
    ExecutionResultReceipt Receipt,
    string Fence,
    string ReasonCode);

public sealed record ExecutionResultRetentionPreserved(
    string ResultId,
    string ReasonCode);
