/*
 * Storage failure cases modelled as sealed records nested in one abstract record, so callers tell
 * failures apart by type and record equality compares them by value.
 */
namespace Dramenex.Extensions.Abstractions.Storage;

/// <summary>
/// Public data-only storage failure union. Platform exceptions and native codes are adapter-internal.
/// </summary>
public abstract record StorageError {
    protected StorageError() {}

    public sealed record NotFound() : StorageError;

    public sealed record Empty() : StorageError;

    public sealed record Conflict() : StorageError;

    public sealed record Quota() : StorageError;

    /// <summary>
    /// RetryAfterMs defaults to null, so a throttle can be reported without a delay.
    /// </summary>
    public sealed record Throttled(uint? RetryAfterMs = null) : StorageError;

    public sealed record Integrity() : StorageError;

    public sealed record AuthExpired() : StorageError;

    public sealed record Cancelled() : StorageError;

    public sealed record PublicUrlDenied() : StorageError;

    /// <summary>
    /// Name and the optional PayloadJson carry a failure outside the named cases as plain data.
    /// </summary>
    public sealed record Unknown(string Name, string? PayloadJson = null) : StorageError;
}
