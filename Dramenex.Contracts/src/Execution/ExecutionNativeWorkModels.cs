/*
 * Defines the data shapes for watching a bounded native-work execution: a status reply with its
 * state, optional claim lease and exit details, and an output cursor; a paged output request; and
 * output chunks that each carry a cursor and a stream name. A request becomes a
 * ValidatedExecutionNativeWorkOutputRequest only through an internal constructor, so code outside
 * this assembly cannot build the validated form directly. That constructor copies every field
 * across except the work identity, which it passes through ExecutionWorkIdentityPolicy.Require.
 */
namespace Dramenex.Contracts.Execution;

/// <summary>State, claim, and output cursor of an ordinary bounded native-work execution.</summary>
public sealed record ExecutionNativeWorkStatusResponse
{
    public required string ContractVersion { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public required string State { get; init; }
    public string? ClaimId { get; init; }
    /// <summary>
    /// Expiry is in Unix epoch milliseconds, and it is nullable like ClaimId, so a status can
    /// arrive without any claim lease.
    /// </summary>
    public long? ClaimLeaseExpiresAtUnixMilliseconds { get; init; }
    public int? ExitCode { get; init; }
    public string? ErrorCode { get; init; }
    public required long OutputCursor { get; init; }
}

/// <summary>Identity, cursor, and page controls for ordinary bounded native-work output retrieval.</summary>
public sealed record ExecutionNativeWorkOutputRequest
{
    public required string ContractVersion { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string ExecutionId { get; init; }
    public string? GrantId { get; init; }
    /// <summary>
    /// GrantFence must always be supplied, even when GrantId is null.
    /// </summary>
    public required string GrantFence { get; init; }
    public string? ClaimId { get; init; }
    public long? ClaimLeaseExpiresAtUnixMilliseconds { get; init; }
    public required ExecutionWorkIdentity WorkIdentity { get; init; }
    /// <summary>
    /// Cursor and PageSize select which page of output to return and how large it is.
    /// </summary>
    public required long Cursor { get; init; }
    public required int PageSize { get; init; }
}

/// <summary>Validated bounded native-work output request projection.</summary>
public sealed class ValidatedExecutionNativeWorkOutputRequest
{
    /// <summary>
    /// Because the constructor is internal, only code in this assembly can create a validated
    /// request.
    /// </summary>
    internal ValidatedExecutionNativeWorkOutputRequest(ExecutionNativeWorkOutputRequest request)
    {
        ContractVersion = request.ContractVersion;
        AccountId = request.AccountId;
        MachineId = request.MachineId;
        TargetId = request.TargetId;
        ExecutionId = request.ExecutionId;
        GrantId = request.GrantId;
        GrantFence = request.GrantFence;
        ClaimId = request.ClaimId;
        ClaimLeaseExpiresAtUnixMilliseconds = request.ClaimLeaseExpiresAtUnixMilliseconds;
        // Work identity is the one member that is not copied as-is: Require turns the request's
        // ExecutionWorkIdentity into a ValidatedExecutionWorkIdentitySnapshot, so this property's
        // type differs from the request's.
        WorkIdentity = ExecutionWorkIdentityPolicy.Require(request.WorkIdentity);
        Cursor = request.Cursor;
        PageSize = request.PageSize;
    }

    public string ContractVersion { get; }
    public string AccountId { get; }
    public string MachineId { get; }
    public string TargetId { get; }
    public string ExecutionId { get; }
    public string? GrantId { get; }
    public string GrantFence { get; }
    public string? ClaimId { get; }
    public long? ClaimLeaseExpiresAtUnixMilliseconds { get; }
    public ValidatedExecutionWorkIdentitySnapshot WorkIdentity { get; }
    public long Cursor { get; }
    public int PageSize { get; }
}

/// <summary>One ordered ordinary bounded native-work output chunk.</summary>
public sealed record ExecutionNativeWorkOutputChunk
{
    public required string ContractVersion { get; init; }
    /// <summary>
    /// Cursor gives each chunk its place in the ordered output, and Stream says which output stream
    /// Text came from.
    /// </summary>
    public required long Cursor { get; init; }
    public required string Stream { get; init; }
    public required string Text { get; init; }
}
