/*
 * Immutable record holding a native source preparation request: contract version, mode, nonce, an
 * issue-to-expiry window in Unix milliseconds, a scope and an optional receipt digest.
 */
using System.Security.Cryptography;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Native Dramenex OS / RemoteNode source package envelope.
/// </summary>
public sealed record ExecutionNativeSourcePreparationRequest
{
    public required string ContractVersion { get; init; }
    public required string Mode { get; init; }
    public required string Nonce { get; init; }
    public required long IssuedAtUnixMilliseconds { get; init; }
    public required long ExpiresAtUnixMilliseconds { get; init; }
    public required ExecutionNativeSourcePreparationScope Scope { get; init; }
    /// <summary>
    /// The only optional member; every other property is required, so object initialisers must set
    /// it.
    /// </summary>
    public string? ReceiptDigest { get; init; }
}
