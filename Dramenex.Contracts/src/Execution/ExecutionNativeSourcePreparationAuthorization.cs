/*
 * Holds a time-bounded source-preparation grant as an immutable record whose text form hides the
 * scope and HTTP authorization but shows URLs, origin and timestamps.
 */
namespace Dramenex.Contracts.Execution;

/// <summary>
/// Short-lived native source-preparation lease emitted to the node and terminal gateway.
/// </summary>
public sealed record ExecutionNativeSourcePreparationAuthorization(
    ExecutionNativeSourcePreparationScope Scope,
    string CanonicalRepositoryUrl,
    string GitTransportUrl,
    string GatewayOrigin,
    string HttpAuthorization,
    long IssuedAtUnixMilliseconds,
    long ExpiresAtUnixMilliseconds)
{
    /// <summary>
    /// Overrides the record's generated ToString so logging an instance leaves out the Scope and
    /// HttpAuthorization values; both Unix-millisecond fields print as raw numbers.
    /// </summary>
    public override string ToString() =>
        $"{nameof(ExecutionNativeSourcePreparationAuthorization)} {{ Scope = [redacted scope], " +
        $"CanonicalRepositoryUrl = {CanonicalRepositoryUrl}, GitTransportUrl = {GitTransportUrl}, " +
        $"GatewayOrigin = {GatewayOrigin}, HttpAuthorization = [redacted], " +
        $"IssuedAtUnixMilliseconds = {IssuedAtUnixMilliseconds}, " +
        $"ExpiresAtUnixMilliseconds = {ExpiresAtUnixMilliseconds} }}";
}
