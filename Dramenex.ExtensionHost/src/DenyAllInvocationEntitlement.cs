/*
 * Implements the invocation entitlement check by refusing every request, whatever the context,
 * package or contribution it is asked about.
 */
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.ExtensionHost;

public sealed class DenyAllInvocationEntitlement : IInvocationEntitlement
{
    public static DenyAllInvocationEntitlement Instance { get; } = new();
    /// <summary>
    /// Completes synchronously with false and ignores the cancellation token.
    /// </summary>
    public Task<bool> IsEntitledAsync(
        ExtensionExecutionContext context,
        string packageId,
        string packageDigest,
        string contributionId,
        CancellationToken cancellationToken)
        => Task.FromResult(false);
}
